/*
 * Groups each photon's Z value by pixel and sorts each pixel's values, using a counting sort
 * driven by the per-pixel counts. Offsets ends up holding the start of each pixel's block in
 * ZSorted, so a count and an offset together slice out one pixel. The counts, the total and the
 * axis must match the X and Y data the counts were made from; otherwise the offsets run out of
 * range.
 */
using Dravario.Base;
using Dravario.Base.Forky;
using Dravario.Base.Histogram;
using System.Buffers;
using System.Threading.Tasks;

namespace Dravario.FLIM.Bots
{
    public class ZSortBot : ForkyBot
    {
        public ForkyPtr<ushort> XPtr { get; init; } = new();
        public ForkyPtr<ushort> YPtr { get; init; } = new();
        public ForkyPtr<uint> ZPtr { get; init; } = new();
        public ForkyPtr<int> CountsPtr { get; init; } = new();
        public ForkyRef<BinAxis2D> BinAxis2DRef { get; init; } = new();
        public ForkyRef<int> TotalCountsRef { get; init; } = new();
        public ForkyMem<int> Offsets { get; init; } = new(0);
        public ForkyMem<uint> ZSorted { get; init; } = new(0);

        protected override Task RunIfNeeded(CancellationToken cancellationToken = default)
        {
            if (ZPtr.Value.Length < TotalCountsRef.Value)
            {
                throw new ArgumentException("Z is to short");
            }
            if (XPtr.Value.Length != YPtr.Value.Length)
            {
                throw new ArgumentException("X, Y lenght mismatch");
            }

            Offsets.Rent(CountsPtr.Value.Length);
            var offsets = Offsets.Value.Span;
            var counts = CountsPtr.Value.Span;

            // Running sums give the end of each pixel's block. Example: counts [0, 2, 1] give [0,
            // 2, 3].
            offsets[0] = counts[0];
            for (int i = 1; i < counts.Length; i++)
            {
                offsets[i] = offsets[i - 1] + counts[i];
            }

            var x = XPtr.Value.Span;
            var y = YPtr.Value.Span;
            var z = ZPtr.Value.Span;
            var binAxis = BinAxis2DRef.Value;

            ZSorted.Rent(TotalCountsRef.Value);
            var sorted = ZSorted.Value.Span;
            for (int i = 0; i < x.Length; ++i)
            {
                var bin = binAxis.FindValidBin(x[i], y[i]);
                if (bin >= 0)
                {
                    // Decrementing before writing fills each block from its end downward; after
                    // the loop each entry is the block's start, [0, 0, 2] in the example.
                    var offset = --offsets[bin];
                    sorted[offset] = z[i];
                }
            }

            Parallel.For(0, counts.Length, i =>
            {
                // Spans cannot be captured by a lambda, so each iteration fetches them again.
                var offsets = Offsets.Value.Span;
                var counts = CountsPtr.Value.Span;
                ZSorted.Value.Span.Slice(offsets[i], counts[i]).Sort();
            });

            return Task.CompletedTask;
        }
    }
}

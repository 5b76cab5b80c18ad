/*
 * Applies a caller-given function to each pixel's sorted Z values and stores one result per pixel.
 * The slices come from the counts together with the block starts in Offsets produced by the
 * sorting step. A pixel with zero counts gets an empty slice.
 */
using Dravario.Base.Forky;
using System.Threading.Tasks;

namespace Dravario.FLIM.Bots
{
    public class ZSortedFuncBot<T> : ForkyBot
    {
        public ForkyPtr<int> CountsPtr { get; init; } = new();
        public ForkyPtr<int> OffsetsPtr { get; init; } = new();
        public ForkyPtr<uint> ZSortedPtr { get; init; } = new();
        public ForkyRef<Func<ReadOnlyMemory<uint>, T>> FuncRef { get; init; } = new();
        public ForkyMem<T> Result { get; init; } = new(0);

        protected override Task RunIfNeeded(CancellationToken cancellationToken = default)
        {
            var counts = CountsPtr.Span;
            var offsets = OffsetsPtr.Span;
            if (counts.Length != offsets.Length)
            {
                throw new ArgumentException("Counts and Offsets inconsistent length");
            }

            var func = FuncRef.Value ?? throw new ArgumentNullException(nameof(Func<ReadOnlyMemory<uint>, T>));

            Result.Rent(offsets.Length);

            // Viewed as ReadOnlyMemory, so the function receives read-only slices.
            var zsorted = (ReadOnlyMemory<uint>)ZSortedPtr.Value;
            var results = Result.Value.Span;
            for (int i = 0; i < counts.Length; i++)
            {
                results[i] = func.Invoke(zsorted.Slice(offsets[i], counts[i]));
            }

            return Task.CompletedTask;
        }
    }
}

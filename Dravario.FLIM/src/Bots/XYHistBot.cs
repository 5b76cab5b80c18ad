/*
 * Builds a 2-D photon count image from X and Y coordinates with a selectable binning. The static
 * constructor computes the axes for binnings 1 to 512 over 4096 stored coordinates once. Each run
 * picks one of these axes, keeps or replaces BinAxis2D and the Counts buffer, counts the photons
 * per pixel, and publishes the minimum, maximum and total.
 */
using Dravario.Base;
using Dravario.Base.Forky;
using Dravario.Base.Histogram;
using System.Threading.Tasks;

namespace Dravario.FLIM.Bots
{
    public class XYHistBot : ForkyBot
    {
        /// <summary>
        /// Coordinate range the axes are laid over; binning is capped at MaxBinning.
        /// </summary>
        private static readonly int StoredBins = 4096;
        private static readonly int MaxBinning = 512;
        private static readonly Dictionary<int, BinAxis> _binning2axis = [];

        public ForkyPtr<ushort> XPtr { get; init; } = new();
        public ForkyPtr<ushort> YPtr { get; init; } = new();
        public ForkyRef<int> BinningRef { get; init; } = new();
        public ForkyMem<int> Counts { get; init; } = new(0);
        public ForkyVar<BinAxis2D> BinAxis2D { get; init; } = new();
        public ForkyVar<int> Min { get; init; } = new();
        public ForkyVar<int> Max { get; init; } = new();
        public ForkyVar<int> Total { get; init; } = new();

        protected override Task RunIfNeeded(CancellationToken cancellationToken = default)
        {
            Error.Value = null;
            var x = XPtr.Value.Span;
            var y = YPtr.Value.Span;
            if (x.Length != y.Length)
            {
                Error.Value = new ArgumentException($"length X[{x.Length}] != Y[{y.Length}]");
                return Task.CompletedTask;
            }

            var binning = BinningRef.Value;
            // Binning is clamped to 1..512, so the dictionary lookup always finds an entry.
            binning = Math.Max(binning, 1);
            binning = Math.Min(binning, MaxBinning);
            var axisX = _binning2axis[binning];
            // A new axis object is made only when the binning's axis changes (500 and 512 give
            // the same bin count with other margins); otherwise the existing one is kept.
            if (BinAxis2D.Value is null || BinAxis2D.Value.X != axisX)
            {
                BinAxis2D.Value = new(axisX);
            }

            var binAxis = BinAxis2D.Value;
            var total = binAxis.TotalBins;
            // The buffer is rented again only when the pixel count changes, but it is cleared on
            // every run.
            if (Counts.Length != total)
            {
                Counts.Rent(total);
            }
            var counts = Counts.Value.Span;
            counts.Clear();
            for (int i = 0; i < x.Length; ++i)
            {
                var bin = binAxis.FindValidBin(x[i], y[i]);
                // FindValidBin gives -1 outside the grid; bin 0 is the first pixel.
                if (bin >= 0)
                {
                    ++counts[bin];
                }
            }

            var min = counts[0];
            var max = counts[0];
            var sum = 0;
            for (int i = 0; i < counts.Length; ++i)
            {
                var cnt = counts[i];
                max = Math.Max(max, cnt);
                min = Math.Min(min, cnt);
                sum += cnt;
            }
            Min.Value = min;
            Max.Value = max;
            Total.Value = sum;
            // The outputs are marked changed only when ShallUpdate is set.
            if (ShallUpdate)
            {
                Min.Touch();
                Max.Touch();
                Total.Touch();
                Counts.Touch();
                BinAxis2D.Touch();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Splits 0..maxX into maxX / binning equal bins and centres them, splitting the remainder
        /// into two margins. Example: binning 10 and maxX 4096 give 409 bins covering 4090 values
        /// with margin 3, so the axis runs from 3 to 4093. A binning above half of maxX gives one
        /// bin over the whole range.
        /// </summary>
        internal static BinAxis CalculateBinAxis(int binning, int maxX)
        {
            binning = Math.Max(binning, 1);
            binning = Math.Min(binning, maxX);
            var bins = maxX / binning;
            if (bins == 1)
            {
                return new(0, maxX, 1);
            }

            var useBins = bins * binning;
            var margin = (maxX - useBins) / 2;
            return new(margin, margin + useBins, bins);
        }

        static XYHistBot()
        {
            for (int i = 1; i <= MaxBinning; i++)
            {
                var axis = CalculateBinAxis(i, StoredBins);
                if (!_binning2axis.ContainsKey(i))
                {
                    _binning2axis[i] = axis;
                }
            }
        }
    }
}

/*
 * Counts X/Y photon positions into a 2D histogram whose grid follows a user-selected binning. A
 * static constructor precomputes one axis for each binning from 1 up to MaxBinning over StoredBins
 * positions. Each run reuses the 2D axis and count buffer when they still fit, clears the counts,
 * bins every pair, and computes the minimum, maximum and total counts. Outputs are touched only
 * when ShallUpdate is set.
 */
using Dravario.Base.Forky;
using Dravario.Base.Histogram;

namespace Dravario.FLIM.Bots;

public class XYHistBot : ForkyBot
{
    // ---- static configuration ----
    private static readonly int StoredBins;
    private static readonly int MaxBinning;

    // ---- runtime lookup built once ----
    private static readonly Dictionary<int, BinAxis> _binning2axis;

    // ================= static constructor =================
    static XYHistBot()
    {
        // Works out to 4096 stored positions and a maximum binning of 512.
        StoredBins = 32768 / 8;  // 4096
        MaxBinning = StoredBins / 8;

        // populate dictionary once
        _binning2axis = new Dictionary<int, BinAxis>();
        for (int b = 1; b <= MaxBinning; b++)
        {
            var axis = CalculateBinAxis(b, StoredBins);
            if (!_binning2axis.ContainsKey(b))
                _binning2axis[b] = axis;
        }
    }

    // ---------- inputs ----------
    public ForkyPtr<ushort> XPtr { get; init; } = new();
    public ForkyPtr<ushort> YPtr { get; init; } = new();
    
    public ForkyRef<int> BinningRef { get; init; } = new(); // user-selected

    // ---------- outputs ----------
    public ForkyMem<int> Counts { get; init; } = new(0); // size == BinAxis2D.TotalBins
    public ForkyVar<BinAxis2D> BinAxis2D { get; init; } = new();
    public ForkyVar<int> Min { get; init; } = new();
    public ForkyVar<int> Max { get; init; } = new();
    public ForkyVar<int> Total { get; init; } = new();

    // ---------- execution (synchronous) ----------
    protected override Task RunIfNeeded(CancellationToken cancellationToken = default)
    {
        Error.Value = null;

        var xs = XPtr.Value.Span;
        var ys = YPtr.Value.Span;
        // On a length mismatch only Error is set and the earlier outputs are left untouched.
        if (xs.Length != ys.Length)
        {
            Error.Value = new ArgumentException($"length X[{xs.Length}] != Y[{ys.Length}]");
            return Task.CompletedTask;
        }

        // pick the BinAxis that matches the request
        int sel = BinningRef.Value;
        // The binning is clamped to 1..MaxBinning, so every request hits a precomputed entry.
        sel = Math.Max(sel, 1);
        sel = Math.Min(sel, MaxBinning);
        var binAxis = _binning2axis[sel];

        // A new 2D axis is built only when the binning's axis changes, so unchanged settings keep
        // the same instance.
        if (BinAxis2D.Value == null || BinAxis2D.Value.X != binAxis)
            BinAxis2D.Value = new(binAxis);

        var ba = BinAxis2D.Value;

        // (re)allocate counts
        if (Counts.Length != ba.TotalBins)
            Counts.Rent(ba.TotalBins);

        var counts = Counts.Value.Span;
        counts.Clear();

        for (int i = 0; i < xs.Length; i++)
        {
            int bin = ba.FindValidBin(xs[i], ys[i]);
            // FindValidBin gives -1 outside the grid; bin 0 is the first pixel.
            if (bin >= 0) ++counts[bin];
        }

        // stats
        int low = counts[0];
        int high = counts[0];
        int cum = 0;
        for (int i = 0; i < counts.Length; i++)
        {
            int c = counts[i];
            high = Math.Max(high, c);
            low = Math.Min(low, c);
            cum += c;
        }
        Min.Value = low;
        Max.Value = high;
        Total.Value = cum;

        if (ShallUpdate)
        {
            Min.Touch(); Max.Touch(); Total.Touch();
            Counts.Touch(); BinAxis2D.Touch();
        }

        return Task.CompletedTask;
    }

    // static helper
    internal static BinAxis CalculateBinAxis(int binning, int maxX)
    {
        // The binning is clamped to 1..maxX, and q is how many whole bins fit. The leftover is
        // split evenly to centre the range. For example, binning 10 gives q = 409, cut = 4090 and
        // cut1 = 3, which yields (3, 4093, 409), while binning 3 gives (0, 4095, 1365).
        binning = Math.Max(binning, 1);
        binning = Math.Min(binning, maxX);

        int q = maxX / binning;
        if (q == 1) return new(0, maxX, 1);

        int cut = q * binning;
        int cut1 = (maxX - cut) / 2;
        return new(cut1, cut1 + cut, q);
    }
}

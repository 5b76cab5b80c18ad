/*
 * Builds a histogram of lifetimes in which each pixel is weighted by its photon count. A
 * count-weighted 99.9% cutoff over 64-channel groups sets the axis limit and caps the bin count at
 * 512. The histogram goes to Hist and the limit to MaxChannel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Base.Forky;
using Dravario.Base.Histogram;

namespace Dravario.FLIM.Bots;

public class LifetimeHistogramBot : ForkyBot
{
    public ForkyPtr<double> LifetimePtr { get; init; } = new();
    public ForkyPtr<int> CountsPtr { get; init; } = new();
    public ForkyMem<long> Hist { get; init; } = new();
    public ForkyVar<int> MaxChannel { get; init; } = new();

    public const int MaxBins = 512;
    public const int MaxPossible = 65536;

    protected override Task RunIfNeeded(CancellationToken cancellationToken = default)
    {
        var lifeSpan = LifetimePtr.Value.Span;
        var countsSpan = CountsPtr.Value.Span;

        // Only the overlapping part of the two spans is read, so arrays of different lengths
        // cannot be indexed past their end.
        var n = Math.Min(lifeSpan.Length, countsSpan.Length);

        // figure out max time (99.9%)
        var maxLifeChannel = RobustMaxChannel(lifeSpan, countsSpan, n);
        var bins = Math.Min(maxLifeChannel, MaxBins);
        var ax = new BinAxis(0, maxLifeChannel, bins);

        Hist.Rent(bins);
        var hist = Hist.Value.Span;
        hist.Clear();

        for (var i = 0; i < n; i++)
        {
            if (countsSpan[i] <= 0 || lifeSpan[i] <= 0) continue;
            var index = ax.FindBin(lifeSpan[i]);
            if (index < 0 || index >= bins) continue;
            // Each pixel adds its photon count, not 1, so bright pixels weigh more.
            hist[index] += countsSpan[i];
        }

        MaxChannel.Value = maxLifeChannel;

        return Task.CompletedTask;
    }

    internal static int RobustMaxChannel(ReadOnlySpan<double> life, ReadOnlySpan<int> counts, int n)
    {
        Span<long> coarseHist = stackalloc long[1024];
        coarseHist.Clear();
        var counted = 0L;

        for (var i = 0; i < n; i++)
        {
            if (counts[i] <= 0 || life[i] <= 0)
                continue;

            // The lifetime is clamped to 0..65535 before the int cast, so huge values cannot
            // overflow and all land in coarse bin 1023.
            var lt = (int)Math.Clamp(life[i], 0, 65535);
            var idx = Math.Min(1023, lt >> 6);
            coarseHist[idx] += counts[i];
            counted += counts[i];
        }

        // If no pixel has both a positive count and a positive lifetime, the default limit of 256
        // is used.
        if (counted == 0)
            return 256;

        // The target is 99.9% of the summed counts, not of the pixel number. For a total of 2000
        // counts the target is 1998.
        var target = (long)(counted * 0.999);
        
        var cum = 0L;
        var bin = 1023;
        for (var i = 0; i < 1024; i++)
        {
            cum += coarseHist[i];
            if (cum < target) continue;
            bin = i;
            break;
        }

        // Stopping at bin 9 gives 640. The range of results is 256 to 65536.
        return Math.Clamp((bin + 1) << 6, 256, MaxPossible);
    }
}

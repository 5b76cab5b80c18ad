/*
 * Builds a histogram of photon arrival delays. A coarse pass over 64-channel groups finds the
 * channel below which 99.9% of delays fall. That limit sets the axis range and the bin count, and
 * the histogram and limit are published through Counts and MaxChannel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Base.Forky;
using Dravario.Base.Histogram;

namespace Dravario.FLIM.Bots;

public class DecayHistogramBot : ForkyBot
{
    public ForkyPtr<uint> DeltaTPtr { get; init; } = new();
    public ForkyMem<long> Counts { get; init; } = new();
    public ForkyVar<int> MaxChannel { get; init; } = new();

    public const int MaxBins = 4096;
    public const int MaxPossible = 65536;

    protected override Task RunIfNeeded(CancellationToken cancellationToken = default)
    {
        var deltaTSpan = DeltaTPtr.Value.Span;
        // figure out max time (99.9%)
        var maxDeltaTChannel = RobustMaxChannel(deltaTSpan);
        // Bins are capped at 4096, so a limit of 8192 still gives 4096 bins over the range
        // 0..8192.
        var bins = Math.Min(maxDeltaTChannel, MaxBins);
        var ax = new BinAxis(0, maxDeltaTChannel, bins);

        Counts.Rent(bins);
        var hist = Counts.Value.Span;
        hist.Clear();
        for (var i = 0; i < deltaTSpan.Length; i++)
        {
            var index = ax.FindBin((int)deltaTSpan[i]);
            // Indexes outside 0..bins-1 are skipped, so no value is clamped into an edge bin.
            if (index < 0 || index >= bins) continue;
            hist[index]++;
        }

        MaxChannel.Value = maxDeltaTChannel;

        return Task.CompletedTask;
    }

    internal static int RobustMaxChannel(ReadOnlySpan<uint> dt)
    {
        if (dt.Length == 0)
            return 256;

        Span<long> coarseHist = stackalloc long[1024];
        coarseHist.Clear();

        for (var i = 0; i < dt.Length; i++)
        {
            // Shifting by 6 groups 64 channels per coarse bin, and any delay of 65536 or more
            // lands in the last bin, 1023.
            var idx = (int)Math.Min(1023, dt[i] >> 6);
            coarseHist[idx]++;
        }

        // For 10000 delays the target is 9990, so the scan stops at the first coarse bin where the
        // running total reaches 9990.
        var target = (long)(dt.Length * 0.999);
        var cum = 0L;
        var bin = 1023;
        for (var j = 0; j < 1024; j++)
        {
            cum += coarseHist[j];
            if (cum < target) continue;
            bin = j;
            break;
        }

        // If the scan stops at bin 3, the result is 4 << 6 = 256. If no bin reaches the target,
        // bin stays 1023 and the result is 65536. Results under 256 are raised to 256.
        return Math.Clamp((bin + 1) << 6, 256, MaxPossible);
    }
}

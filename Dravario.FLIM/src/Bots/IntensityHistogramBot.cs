/*
 * Builds a histogram of per-pixel photon counts from 0 up to the largest count, using at most 512
 * bins, and publishes the histogram in Hist and the maximum count in Max.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Base.Forky;
using Dravario.Base.Histogram;

namespace Dravario.FLIM.Bots;

public class IntensityHistogramBot : ForkyBot
{
    public ForkyPtr<int> CountsPtr { get; init; } = new();
    public ForkyMem<long> Hist { get; init; } = new();
    public ForkyVar<int> Max { get; init; } = new();
    public const int MaxBins = 512;

    protected override Task RunIfNeeded(CancellationToken cancellationToken = default)
    {
        var counts = CountsPtr.Value.Span;
        // Starting at 1 means empty or all-zero input still gives a two-value axis rather than a
        // zero-width one.
        var max = 1;
        for (var i = 0; i < counts.Length; i++)
        {
            if (counts[i] > max) max = counts[i];
        }

        // A maximum of 100 gives 101 bins, and a maximum of 2000 is capped at 512 bins.
        var bins = Math.Min(max + 1, MaxBins);
        var ax = new BinAxis(0, max + 1, bins);

        Hist.Rent(bins);
        var hist = Hist.Value.Span;
        hist.Clear();

        for (var i = 0; i < counts.Length; i++)
        {
            // Pixels with zero or negative counts are left out of the histogram.
            if (counts[i] <= 0) continue;
            var index = ax.FindBin(counts[i]);
            if (index < 0 || index >= bins) continue;
            hist[index]++;
        }

        Max.Value = max;

        return Task.CompletedTask;
    }
}

// Stand-in for the maker's FWHM analysis of a correlation histogram.
using System.Globalization;

namespace Dravario.Base.Correlator;

/// <summary>
/// The full width at half maximum of the highest peak: its rising and falling edges are the outermost
/// bins around the maximum still at or above half of it, given at bin centres in s; TotalFwhm spans
/// those whole bins.
/// </summary>
public struct FwhmAnalysis
{
    public double RisingTime;
    public double FallingTime;
    public double HalfMax;
    public double TotalFwhm;

    public override readonly string ToString() => TotalFwhm <= 0
        ? "--"
        : string.Format(CultureInfo.InvariantCulture, "FWHM {0:0.#} ps (from {1:0.###} ns to {2:0.###} ns, half max {3:0.#})",
            TotalFwhm * 1e12, RisingTime * 1e9, FallingTime * 1e9, HalfMax);
}

public static class FwhmAnalyzer
{
    /// <summary>histogram over [-length, +length) in bins of bin s.</summary>
    public static FwhmAnalysis Analyze(uint[] histogram, double bin, double length)
    {
        if (histogram.Length == 0) return default;
        var peak = 0;
        for (var i = 1; i < histogram.Length; i++)
            if (histogram[i] > histogram[peak]) peak = i;
        if (histogram[peak] == 0) return default;

        var half = histogram[peak] / 2.0;
        var rising = peak;
        while (rising > 0 && histogram[rising - 1] >= half) rising--;
        var falling = peak;
        while (falling < histogram.Length - 1 && histogram[falling + 1] >= half) falling++;

        double Centre(int k) => (k + 0.5) * bin - length;
        return new FwhmAnalysis
        {
            RisingTime = Centre(rising),
            FallingTime = Centre(falling),
            HalfMax = half,
            TotalFwhm = (falling - rising + 1) * bin,
        };
    }
}

/*
 * Drives the shared view model against the correlator from the default Ioc container. It checks
 * that user input is parsed, clipped and passed to the correlator. It also checks the plotted
 * histogram, the FWHM analysis and the log axis, the saved counts, and the statistics table
 * refresh. All tests share one running session, so several of them put back the values they
 * changed before returning.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dravario.Base.Correlator;
using Dravario.DAQ.OnlineHistogramming;
using Dravario.UI.Plot;
using LINTag_Capture.ViewModels;

namespace LINTag_Capture.Tests;

public partial class AppTests
{
    private static LINTagV1OnlineCorrelator Correlator => Ioc.Default.GetRequiredService<LINTagV1OnlineCorrelator>();

    /// <summary>
    /// Widening each count to long keeps the sum over many bins from being limited to the uint
    /// range.
    /// </summary>
    private static long HistogramTotal() => Correlator.Histogram1D.Value.Sum(v => (long)v);

    [AvaloniaFact]
    public void H_HistogramRangeIsParsedAndClipped()
    {
        Vm.SetHistogramLengthCommand.Execute("10n");
        Assert.Equal(10_000u, Correlator.HistogramLength);
        Assert.Equal("10 ns", Vm.HistogramLengthProxyText);
        Vm.SetHistogramLengthCommand.Execute("2n");
        // Lengths are clipped to 3,000 through 1,000,000 ps, so 2 ns rises to the minimum and 5 µs
        // falls to the maximum.
        Assert.Equal(3_000u, Correlator.HistogramLength);
        Vm.SetHistogramLengthCommand.Execute("5 us");
        Assert.Equal(1_000_000u, Correlator.HistogramLength);
        Assert.ThrowsAny<FormatException>(() => Vm.SetHistogramLengthCommand.Execute("ten"));
        // Input that does not parse throws and leaves the last valid length in place.
        Assert.Equal(1_000_000u, Correlator.HistogramLength);
        Vm.SetHistogramLengthCommand.Execute("-5n"); // past the UInt32 range: clipped, not refused
        Assert.Equal(3_000u, Correlator.HistogramLength);
        Vm.SetHistogramLengthCommand.Execute("5");
        Assert.Equal(1_000_000u, Correlator.HistogramLength);

        Vm.SetHistogramLengthCommand.Execute("6n");
        Vm.DecrementHistogramLengthCommand.Execute(null);
        // The step is 5,000 ps: 6,000 less 5,000 is 1,000, which is clipped up to 3,000. Two steps
        // up from there give 13,000.
        Assert.Equal(3_000u, Correlator.HistogramLength);
        Vm.DecrementHistogramLengthCommand.Execute(null); // below 5000: stops at the minimum
        Assert.Equal(3_000u, Vm.HistogramLengthPs);
        Vm.IncrementHistogramLengthCommand.Execute(null);
        Vm.IncrementHistogramLengthCommand.Execute(null);
        Assert.Equal(13_000u, Correlator.HistogramLength);

        Session.WaitFor(() => Vm.CorrelatorHistXRangeConstraints.Max == 13);
        Assert.Equal(-13, Vm.CorrelatorHistXRangeConstraints.Min);
        // The x range spans the length on both sides of zero, in ns, and the axis has one bin per
        // BinSize over that whole width.
        Assert.Equal(2 * 13_000 / (int)Correlator.BinSize, Correlator.XAxis.Length);
        Vm.SetHistogramLengthCommand.Execute("10n");
    }

    [AvaloniaFact]
    public void I_StopOffsetIsParsedAndFormatted()
    {
        // Inputs may use a decimal comma, any letter case, a micro sign or no unit, where a bare
        // number is read as ns; the text is always shown in ns.
        foreach (var (text, ps, shown) in new[]
                 {
                     ("1500 ps", 1500, "1.5 ns"), ("2,5 NS", 2500, "2.5 ns"), ("0.002us", 2000, "2 ns"),
                     ("1 µs", 1_000_000, "1000 ns"), ("-3", -3000, "-3 ns"),
                 })
        {
            Vm.SetStopOffsetCommand.Execute(text);
            Assert.Equal(ps, Correlator.StopOffsetPs);
            Assert.Equal(shown, Vm.StopOffsetText);
        }
        Vm.SetStopOffsetCommand.Execute("soon ps"); // not a number: nothing changes
        Assert.Equal(-3000, Correlator.StopOffsetPs);
        Vm.IncrementStopOffsetCommand.Execute(null);
        Vm.IncrementStopOffsetCommand.Execute(null);
        Vm.DecrementStopOffsetCommand.Execute(null);
        // The step is 1,000 ps: -3,000 raised twice and lowered once ends at -2,000.
        Assert.Equal(-2000, Correlator.StopOffsetPs);
        Assert.Equal("-2 ns", Vm.StopOffsetText);
        Vm.SetStopOffsetCommand.Execute("0");
    }

    [AvaloniaFact]
    public void J_BinningRollingAndTypeReachTheCorrelator()
    {
        // Each selector index picks a bin size in ps; index 9 gives the same 100 ps as index 5.
        foreach (var (index, ps) in new[] { (0, 1u), (3, 25u), (5, 100u), (9, 100u), (2, 10u) })
        {
            Vm.SetTimeBinningSelectorIndex(index);
            Assert.Equal(ps, Correlator.BinSize);
        }
        // Each accumulation id maps to a window in ms, and ids 0 and 12 both give 0.
        foreach (var (id, ms) in new[] { (4, 2000u), (9, 60_000u), (12, 0u), (1, 100u), (0, 0u) })
        {
            Vm.TemporalAccumulationId = id;
            Assert.Equal(ms, Correlator.WindowMs);
        }
        Vm.SetCorrelatorMode(typeof(MultiStartMultiStopMergeCorrelator));
        Assert.Equal(typeof(MultiStartMultiStopMergeCorrelator), Correlator.CorrelatorType);
        Assert.Equal(1, Vm.CorrelatorTypeIndex);
        Vm.SetCorrelatorMode(typeof(StartStopMergeCorrelator));
        Assert.Equal(0, Vm.CorrelatorTypeIndex);
        Vm.IsCorrelating = false;
        Assert.False(Correlator.IsOnline);
        Vm.IsCorrelating = true;
        Assert.True(Correlator.IsOnline);
    }

    [AvaloniaFact]
    public void K_CorrelationPlotShowsThePairPeakWithItsFwhm()
    {
        Vm.CorrelatorHistXRange = new PlotViewRange(-10, 10);
        Vm.ClearCorrCommandCommand.Execute(null);
        // With the view at ±10 ns and the counts cleared, the wait gathers enough counts to locate
        // the peak, which is expected near 5 ns.
        Session.WaitFor(() => HistogramTotal() > 5000);
        var h = Correlator.Histogram1D.Value;
        var peakCount = h.Max();
        var peak = Correlator.XAxis[Array.IndexOf(h, peakCount)];
        Assert.InRange(peak, 4.9, 5.1); // the stand-in's 5 ns delay

        Vm.EnableFwhmAnalysis = true;
        Session.WaitFor(() => Vm.FwhmDump.StartsWith("FWHM"));
        Assert.InRange(Vm.FwhmAnalysis.TotalFwhm, 40e-12, 150e-12); // the stand-in's 30 ps jitter
        Assert.Equal(PlotItemStyle.DashedLine, Vm.CorrelatorPlotItems[1].Style);
        // Only the visible range counts: without the peak there is nothing to measure.
        Vm.CorrelatorHistXRange = new PlotViewRange(-10, 0);
        Session.WaitFor(() => Vm.FwhmDump == "--");
        Vm.CorrelatorHistXRange = new PlotViewRange(-10, 10);
        Vm.EnableFwhmAnalysis = false;

        Vm.Yloghistogramm = true;
        Session.WaitFor(() => Vm.CorrelatorHistYRange.Log);
        Assert.Equal(1, Vm.CorrelatorHistYRange.Min);
        // On a log axis the y range starts at 1 and reaches at least ten times the highest count.
        Assert.True(Vm.CorrelatorHistYRange.Max >= 10 * peakCount);
        Vm.Yloghistogramm = false;
        Session.WaitFor(() => !Vm.CorrelatorHistYRange.Log);
        Assert.True(Vm.CorrelatorHistYRange.Min >= 0);

        // A rolling window keeps only its last counts.
        Vm.TemporalAccumulationId = 1; // 100 ms
        Thread.Sleep(1000);
        var first = HistogramTotal();
        Thread.Sleep(1000);
        // With a 100 ms window the total stays bounded instead of growing over the two seconds.
        Assert.InRange(HistogramTotal(), 1, Math.Max(2 * first, 20_000));
        Vm.TemporalAccumulationId = 0;
    }

    [AvaloniaFact]
    public void L_SaveWritesTheCountsOfTheHistogram()
    {
        Vm.HistogramFilePath = null;
        // With no path chosen, saving writes nothing and does not throw.
        Vm.SaveHistogramCommand.Execute(null); // nothing chosen: nothing written

        Session.WaitFor(() => HistogramTotal() > 0);
        Vm.IsCorrelating = false;
        try
        {
            // What was queued before going offline is still counted.
            var total = -1L;
            // The tuple reads the previous total before assigning the new one. The condition
            // therefore holds once both queues are empty and two polls in a row see the same
            // total.
            Session.WaitFor(() => Correlator.DecoderQueueCount + Correlator.CorrelatorQueueCount == 0 && (total, total = HistogramTotal()).Item1 == total);
            var path = Path.Combine(Path.GetTempPath(), $"lintag {Guid.NewGuid():N}.histogram");
            Vm.HistogramFilePath = path;
            Vm.SaveHistogramCommand.Execute(null);
            // The file holds the counts as text separated by ";\n", in bin order.
            var counts = File.ReadAllText(path).Split(";\n").Select(uint.Parse).ToArray();
            Assert.Equal(Correlator.Histogram1D.Value, counts);
        }
        finally
        {
            // Correlation is switched back on even when an assertion fails, so later tests find
            // the correlator online.
            Vm.IsCorrelating = true;
        }
    }

    [AvaloniaFact]
    public void M_StatisticsRowsFollowTheCorrelator()
    {
        var stats = new OnlineHistogrammingStatsTableViewModel();
        string Row(string key) => stats.Rows.Single(r => r.Key == key).Value;
        Assert.Equal(20, stats.Rows.Count);

        Vm.TemporalAccumulationId = 5;
        stats.RefreshNowCommand.Execute(null);
        Assert.Equal("5000", Row("WindowMs"));
        Assert.Equal("25", Row("RingDepth"));
        Vm.TemporalAccumulationId = 0;

        var decoded = Row("DecodedTagsTotal");
        // With auto refresh on, the row changes without any refresh command.
        Session.WaitFor(() => Row("DecodedTagsTotal") != decoded); // refreshed by itself
        stats.AutoRefresh = false;
        Assert.Equal("Paused", stats.RefreshInfo);
        decoded = Row("DecodedTagsTotal");
        for (var i = 0; i < 20; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(30);
        }
        // While paused, about 600 ms of pumped UI jobs leave the row unchanged. Only RefreshNow
        // updates it, which also shows WindowMs back at 0.
        Assert.Equal(decoded, Row("DecodedTagsTotal"));
        stats.RefreshNowCommand.Execute(null);
        Assert.NotEqual(decoded, Row("DecodedTagsTotal"));
        Assert.Equal("0", Row("WindowMs"));
    }
}

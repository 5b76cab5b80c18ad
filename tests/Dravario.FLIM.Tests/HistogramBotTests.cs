/*
 * Feeds hand-made arrays into the decay, intensity and lifetime histogram bots and checks the bins
 * and the top channel each picks, so that a few outliers do not stretch the range.
 */
using Dravario.Base.Forky;
using Dravario.FLIM.Bots;

namespace Dravario.FLIM.Tests;

public class HistogramBotTests
{
    [Fact]
    public async Task DecayHistogramEndsWhere999PermilleArrived()
    {
        // 10,000 photons up to channel 999 and a single late one at 60,000.
        var dt = Enumerable.Range(0, 10_000).Select(i => (uint)(i % 1000)).Append(60_000u).ToArray();
        var mem = new ForkyMem<uint>(dt.Length);
        dt.CopyTo(mem.Span);
        var bot = new DecayHistogramBot();
        mem.Link(bot.DeltaTPtr);
        await bot.RunAsync();

        // Of the 10,001 photons, 99.9 % arrive by channel 999, which gives a top of 1024. The late
        // photon lies past it and is not counted, hence the sum of 10,000. An empty input gives
        // 256.
        Assert.Equal(1024, bot.MaxChannel.Value);
        Assert.Equal(1024, bot.Counts.Length);
        Assert.Equal(10_000, bot.Counts.Span.ToArray().Sum());
        Assert.Equal(256, DecayHistogramBot.RobustMaxChannel([]));
    }

    [Fact]
    public async Task IntensityHistogramLeavesOutEmptyPixels()
    {
        var counts = new ForkyMem<int>(5);
        new[] { 0, 1, 1, 3, 0 }.CopyTo(counts.Span);
        var bot = new IntensityHistogramBot();
        counts.Link(bot.CountsPtr);
        await bot.RunAsync();

        Assert.Equal(3, bot.Max.Value);
        // Bins run from 0 up to the maximum of 3, and the two zero pixels are not counted in bin
        // 0.
        Assert.Equal(new long[] { 0, 2, 0, 1 }, bot.Hist.Span.ToArray());
    }

    [Fact]
    public async Task LifetimeHistogramWeighsPixelsByPhotons()
    {
        var life = new ForkyMem<double>(4);
        new[] { 10.0, 100.0, 0.0, 5000.0 }.CopyTo(life.Span);
        var counts = new ForkyMem<int>(4);
        new[] { 3000, 7000, 50, 1 }.CopyTo(counts.Span);
        var bot = new LifetimeHistogramBot();
        life.Link(bot.LifetimePtr);
        counts.Link(bot.CountsPtr);
        await bot.RunAsync();

        // The single photon at 5000 is past 99.9 %, so the range ends at 256.
        Assert.Equal(256, bot.MaxChannel.Value);
        Assert.Equal(3000, bot.Hist.Span[10]);
        Assert.Equal(7000, bot.Hist.Span[100]);
        // The sum of 10,000 shows that the 50 photons of the zero-lifetime pixel are left out, as
        // well as the single one past the range.
        Assert.Equal(10_000, bot.Hist.Span.ToArray().Sum());
    }
}

/*
 * Runs the pixel bots on a few hand-placed photons. XYHistBot bins x and y into counts and a grid
 * axis. ZSortBot uses those counts, the axis and the total to gather z values by pixel, and the
 * func and sub-range bots work on its sorted values and offsets. A second RunAsync picks up a
 * changed input value. Bin-axis arithmetic, orientation and the gated-or-total choice are checked
 * as well.
 */
using Dravario.Base.Forky;
using Dravario.Base.Histogram;
using Dravario.FLIM.Bots;

namespace Dravario.FLIM.Tests;

public class ImageBotTests
{
    /// <summary>
    /// Copies the values into a new buffer of the same length, so the buffer can be linked as a bot
    /// input.
    /// </summary>
    private static ForkyMem<T> Mem<T>(params T[] values)
    {
        var mem = new ForkyMem<T>(values.Length);
        values.CopyTo(mem.Span);
        return mem;
    }

    [Fact]
    public async Task HistogramsAndSortsPhotonsPerPixelIncludingTheFirst()
    {
        // Binning 512 gives an 8 x 8 image; photons 0 and 1 sit in the first pixel.
        var x = Mem<ushort>(0, 10, 3000, 100, 3000);
        var y = Mem<ushort>(0, 20, 10, 3000, 3000);
        var z = Mem<uint>(50, 40, 30, 20, 10);

        var hist = new XYHistBot();
        x.Link(hist.XPtr);
        y.Link(hist.YPtr);
        var binning = new ForkyVar<int>(500);
        binning.Link(hist.BinningRef);
        await hist.RunAsync();
        // 500 and 512 give the same 8 bins, but 500 leaves margins of 48.
        Assert.Equal(48d, hist.BinAxis2D.Value.X.Min);
        binning.Value = 512;
        await hist.RunAsync();
        Assert.Null(hist.Error.Value);
        var counts = hist.Counts.Span.ToArray();
        // Counts are laid out as y bin * 8 + x bin. Photon 2 at (3000, 10) falls in x bin 5 and y
        // bin 0, which is index 5. Photons 3 and 4 land at 40 and 45.
        Assert.Equal((2, 1, 1, 1), (counts[0], counts[5], counts[40], counts[45]));
        Assert.Equal(5, hist.Total.Value);
        Assert.Equal(0, hist.Min.Value);
        Assert.Equal(2, hist.Max.Value);

        var sort = new ZSortBot();
        x.Link(sort.XPtr);
        y.Link(sort.YPtr);
        z.Link(sort.ZPtr);
        hist.Counts.Link(sort.CountsPtr);
        hist.BinAxis2D.Link(sort.BinAxis2DRef);
        hist.Total.Link(sort.TotalCountsRef);
        await sort.RunAsync();
        Assert.Null(sort.Error.Value);
        // Values are grouped by pixel in index order and sorted within each pixel, so pixel 0's 50
        // and 40 come first as 40, 50.
        Assert.Equal(new uint[] { 40, 50, 30, 20, 10 }, sort.ZSorted.Span.ToArray());
        var offsets = sort.Offsets.Span.ToArray();
        Assert.Equal((0, 2, 3, 4), (offsets[0], offsets[5], offsets[40], offsets[45]));

        var func = new ZSortedFuncBot<uint>();
        hist.Counts.Link(func.CountsPtr);
        sort.Offsets.Link(func.OffsetsPtr);
        sort.ZSorted.Link(func.ZSortedPtr);
        new ForkyVar<Func<ReadOnlyMemory<uint>, uint>>(m => m.Length == 0 ? 0 : m.Span[^1]).Link(func.FuncRef);
        await func.RunAsync();
        var last = func.Result.Span.ToArray();
        // Each pixel's values are sorted, so the last one is its largest; an empty pixel gives 0.
        Assert.Equal((50u, 30u, 20u, 10u), (last[0], last[5], last[40], last[45]));

        var sub = new ZSortedSubRangeBot();
        hist.Counts.Link(sub.CountsPtr);
        sort.Offsets.Link(sub.OffsetsPtr);
        sort.ZSorted.Link(sub.ZSortedPtr);
        new ForkyVar<uint>(30).Link(sub.ZMinRef);
        new ForkyVar<uint>(45).Link(sub.ZMaxRef);
        await sub.RunAsync();
        Assert.Null(sub.Error.Value);
        // Per pixel the values from 30 up to 45 (absent bounds included): a count and an offset into ZSorted.
        Assert.Equal((1, 0), (sub.Counts.Span[0], sub.Offsets.Span[0]));
        Assert.Equal((1, 2), (sub.Counts.Span[5], sub.Offsets.Span[5]));
        // Pixel 40 holds only 20, which is below 30, so its count is 0 and its offset points just
        // past that value, at 4.
        Assert.Equal((0, 4), (sub.Counts.Span[40], sub.Offsets.Span[40]));
    }

    [Fact]
    public async Task HistBotReportsMismatchedLengths()
    {
        var hist = new XYHistBot();
        Mem<ushort>(1, 2).Link(hist.XPtr);
        Mem<ushort>(1).Link(hist.YPtr);
        await hist.RunAsync();
        Assert.IsType<ArgumentException>(hist.Error.Value);
    }

    [Fact]
    public void BinAxisLeavesCentredMargins()
    {
        var axis = XYHistBot.CalculateBinAxis(10, 4096);
        // 4096 / 10 gives 409 bins over 4090, and the 6 left over become margins of 3; 3000 fits
        // only once into 4096.
        Assert.Equal((3d, 4093d, 409), (axis.Min, axis.Max, axis.Bins));
        Assert.Equal(1, XYHistBot.CalculateBinAxis(3000, 4096).Bins);
        var grid = new BinAxis2D(new BinAxis(0, 4, 2));
        // With 2 bins of width 2 on each axis, (3, 3) is bin 1 on both axes, so index 1 * 2 + 1 =
        // 3. The value 4 sits on the upper edge, which counts as outside.
        Assert.Equal(3, grid.FindValidBin(3, 3));
        Assert.Equal(-1, grid.FindValidBin(4, 0));
    }

    [Theory]
    [InlineData(90, false, false, 1, 3)]
    [InlineData(180, false, false, 3, 2)]
    [InlineData(270, false, false, 2, 0)]
    [InlineData(-90, false, false, 2, 0)]
    [InlineData(0, true, false, 3, 1)]
    [InlineData(90, false, true, 2, 3)]
    public async Task OrientBotMapsEachPhoton(int rotation, bool flipX, bool flipY, int ox, int oy)
    {
        var bot = new XYOrientBot();
        Mem<ushort>(0).Link(bot.XIn);
        Mem<ushort>(1).Link(bot.YIn);
        new ForkyVar<ImageOrientation>(new ImageOrientation(rotation, flipX, flipY)).Link(bot.OrientationRef);
        new ForkyVar<int>(4).Link(bot.DomainRef);
        await bot.RunAsync();
        // The last case shows the flip is applied before the rotation: (0, 1) flipped in y on a
        // domain of 4 is (0, 2), which a 90-degree turn maps to (2, 3).
        Assert.Equal((ushort)ox, bot.XOut.Span[0]);
        Assert.Equal((ushort)oy, bot.YOut.Span[0]);
    }

    [Fact]
    public async Task SelectCountsTakesGatedOnlyWhenAskedAndAlike()
    {
        var bot = new SelectCountsBot();
        Mem(1, 2, 3).Link(bot.TotalPtr);
        var gated = Mem(0, 1, 0);
        gated.Link(bot.GatedPtr);
        var useGated = new ForkyVar<bool>(true);
        useGated.Link(bot.UseGatedRef);
        await bot.RunAsync();
        Assert.Equal(new[] { 0, 1, 0 }, bot.Counts.Span.ToArray());

        // After Rent(2) the gated buffer no longer has the totals' length, and the bot falls back
        // to the totals.
        gated.Rent(2);
        await bot.RunAsync();
        Assert.Equal(new[] { 1, 2, 3 }, bot.Counts.Span.ToArray());
    }
}

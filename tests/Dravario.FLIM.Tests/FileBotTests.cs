/*
 * Builds small photon files with PhotonFiles.Write, opens them through three joined bots, and
 * checks the photon window each run yields, the frame cache and error reporting. The bots must run
 * in order. The file bot opens the file and exposes a reader and an ms index, the ms-index bot
 * reads from that reader, and the reader bot needs both plus an offset and a duration. Bots report
 * failures through their Error value rather than by throwing, so Error is checked after every run.
 */
using Dravario.Base.Forky;
using Dravario.FLIM.Bots;
using Dravario.FLIM.Cache;

namespace Dravario.FLIM.Tests;

public class FileBotTests
{
    /// <summary>The file bot, the ms-index bot and the reader joined as a program joins them.</summary>
    private static async Task<(FlimPhotonsFileBot file, MsIndexReaderBot ms, XYDeltaTReaderBot reader)> Open(
        string path, TimeSpan offset, TimeSpan duration, IFrameDataCache? cache = null)
    {
        var file = new FlimPhotonsFileBot();
        new ForkyVar<string>(path).Link(file.FileNameRef);
        await file.RunAsync();
        Assert.Null(file.Error.Value);

        var ms = new MsIndexReaderBot();
        file.FileReader.Link(ms.D7FileReaderRef);
        await ms.RunAsync();
        Assert.Null(ms.Error.Value);

        var reader = new XYDeltaTReaderBot { Cache = cache };
        file.FileReader.Link(reader.D7FileReaderRef);
        ms.MsIndex.Link(reader.MsIndexRef);
        new ForkyVar<TimeSpan>(offset).Link(reader.OffsetRef);
        new ForkyVar<TimeSpan>(duration).Link(reader.DurationRef);
        await reader.RunAsync();
        Assert.Null(reader.Error.Value);
        return (file, ms, reader);
    }

    [Fact]
    public async Task ReadsTheWindowOfATacFile()
    {
        var path = PhotonFiles.Write(1000, 100);
        var (file, ms, reader) = await Open(path, TimeSpan.FromMilliseconds(2), TimeSpan.FromMilliseconds(3));

        Assert.Equal(TimeSpan.FromMilliseconds(10), ms.Duration.Value);
        Assert.Equal(10, file.MsIndex.Length);
        // At 100 photons per millisecond, a 2 ms offset and a 3 ms duration select photons 200 to
        // 499, so X holds 300 values. Y's last value is photon 499 and DeltaT[50] is photon 250,
        // by the formulas in PhotonFiles.Write.
        Assert.Equal(300, reader.X.Length);
        Assert.Equal(200 * 37 % 4096, reader.X.Span[0]);
        Assert.Equal(499 * 91 % 4096, reader.Y.Span[^1]);
        Assert.Equal((uint)(250 % 500), reader.DeltaT.Span[50]);
        Assert.Equal(TimeSpan.FromMilliseconds(2), reader.Offset.Value);
        Assert.Equal(TimeSpan.FromMilliseconds(3), reader.Duration.Value);

        // The static ReadFrame, given the same reader, index and window, must give the same values
        // the bot produced.
        var frame = XYDeltaTReaderBot.ReadFrame(file.FileReader.Value!, file.MsIndex.Span,
            TimeSpan.FromMilliseconds(2), TimeSpan.FromMilliseconds(3));
        Assert.Equal(reader.X.Span.ToArray(), frame.X);
        Assert.Equal(reader.DeltaT.Span.ToArray(), frame.Dt);
        file.Dispose();
    }

    [Fact]
    public async Task TakesDeltaTFromStartAndStopInATdcFile()
    {
        var path = PhotonFiles.Write(500, 100, tdc: true);
        var (file, _, reader) = await Open(path, TimeSpan.Zero, TimeSpan.FromMilliseconds(2));

        // Every start time is 1000 and every stop time is 1000 plus i % 500, so stop minus start
        // gives back the i % 500 values a TAC file stores; the 2 ms window covers photons 0 to
        // 199.
        Assert.Equal(200, reader.DeltaT.Length);
        Assert.Equal(Enumerable.Range(0, 200).Select(i => (uint)(i % 500)), reader.DeltaT.Span.ToArray());
        file.Dispose();
    }

    [Fact]
    public async Task ClampsTheWindowToTheIndex()
    {
        var path = PhotonFiles.Write(1000, 100);
        var (file, _, reader) = await Open(path, TimeSpan.FromMilliseconds(8), TimeSpan.FromMilliseconds(50));

        // The window ends at the last index entry (9 ms), so 100 photons from item 800.
        Assert.Equal(100, reader.X.Length);
        // The offset is kept, while the duration is trimmed from the requested 50 ms to the 1 ms
        // the index still covers.
        Assert.Equal(TimeSpan.FromMilliseconds(8), reader.Offset.Value);
        Assert.Equal(TimeSpan.FromMilliseconds(1), reader.Duration.Value);
        file.Dispose();
    }

    [Fact]
    public void MinRangeIntersectsOrMarksNoOverlap()
    {
        // The result runs from the largest start to the smallest end, here 5 and 10; ranges with
        // nothing in common give (-1, -1).
        Assert.Equal((5L, 10L), XYDeltaTReaderBot.MinRange((5, 20), (0, 10), (0, 30)));
        Assert.Equal((-1L, -1L), XYDeltaTReaderBot.MinRange((20, 30), (0, 10)));
    }

    [Fact]
    public async Task ServesAStoredFrameFromTheCache()
    {
        var path = PhotonFiles.Write(1000, 100);
        var cache = new FrameDataCache(1 << 20);
        var (file, _, reader) = await Open(path, TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(1), cache);
        // The cache key is the full path plus the offset and duration in ticks, so the first run
        // left its frame under this key.
        Assert.True(cache.TryGet(Path.GetFullPath(path), TimeSpan.FromMilliseconds(1).Ticks,
            TimeSpan.FromMilliseconds(1).Ticks, out var stored));
        Assert.Equal(reader.X.Span.ToArray(), stored.X);

        // A frame stored under the same key is what the next run hands out.
        var planted = new FrameData([7], [8], [9], 1, 1);
        var other = new FrameDataCache(1 << 20);
        other.Store(Path.GetFullPath(path), TimeSpan.FromMilliseconds(1).Ticks, TimeSpan.FromMilliseconds(1).Ticks, planted);
        reader.Cache = other;
        await reader.RunAsync();
        Assert.Equal(new ushort[] { 7 }, reader.X.Span.ToArray());
        Assert.Equal(new uint[] { 9 }, reader.DeltaT.Span.ToArray());
        file.Dispose();
    }

    [Fact]
    public void CacheDropsTheOldestFramesPastItsSize()
    {
        // A capacity of 200 holds two 80-byte frames but not three, so storing the third drops the
        // first one stored, the one at offset 1.
        var frame = new FrameData(new ushort[10], new ushort[10], new uint[10], 0, 1); // 80 bytes
        var cache = new FrameDataCache(200);
        cache.Store("f", 1, 1, frame);
        cache.Store("f", 2, 1, frame);
        cache.Store("f", 3, 1, frame);
        Assert.False(cache.TryGet("f", 1, 1, out _));
        Assert.True(cache.TryGet("f", 2, 1, out _));
        Assert.True(cache.TryGet("f", 3, 1, out _));
    }

    [Fact]
    public async Task ReportsAMissingFileAsError()
    {
        var file = new FlimPhotonsFileBot();
        new ForkyVar<string>("/nonexistent/none.photons").Link(file.FileNameRef);
        await file.RunAsync();
        // A file that cannot be opened ends the run with a non-null Error instead of an exception
        // from RunAsync.
        Assert.NotNull(file.Error.Value);
    }
}

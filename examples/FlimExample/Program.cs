// Dravario.FLIM example: writes a small synthetic photons file, reads it with the file bots, builds
// the image and histograms with the bots, renders the intensity and lifetime bitmaps, fits a few
// pixels and saves the bitmaps as PNG.
// Run: dotnet run --project examples/FlimExample [output folder]
using Avalonia;
using Avalonia.Headless;
using Dravario.Base.D7;
using Dravario.Base.Forky;
using Dravario.FLIM.Bots;
using Dravario.FLIM.Fit;
using Dravario.FLIM.Renderer;
using PureHDF;

var outDir = args.Length > 0 ? args[0] : ".";
Directory.CreateDirectory(outDir);
// Avalonia starts headless with Skia so the renderer can draw and save bitmaps without opening a
// window, and UseHeadlessDrawing is false so drawing goes through Skia.
AppBuilder.Configure<Application>().UseSkia()
    .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).SetupWithoutStarting();

// A ring of bright photons over a dim background; the lifetime grows from left to right.
const int photons = 200_000, ms = 100;
// A fixed seed makes the synthetic photons the same on every run.
var rnd = new Random(1);
var x = new ushort[photons];
var y = new ushort[photons];
var dt = new ushort[photons];
for (var i = 0; i < photons; i++)
{
    double px, py;
    // Every third photon is uniform background over the 4096 x 4096 field. The rest land on a ring
    // of radius 1200 to 1500 around the centre (2048, 2048).
    if (i % 3 == 0) { px = rnd.NextDouble() * 4096; py = rnd.NextDouble() * 4096; }
    else
    {
        var a = rnd.NextDouble() * 2 * Math.PI;
        var r = 1200 + 300 * rnd.NextDouble();
        (px, py) = (2048 + r * Math.Cos(a), 2048 + r * Math.Sin(a));
    }
    // The clamp keeps ring and background points in 0..4095 before the cast to ushort.
    x[i] = (ushort)Math.Clamp(px, 0, 4095);
    y[i] = (ushort)Math.Clamp(py, 0, 4095);
    // The lifetime rises linearly with x, from 20 channels at x = 0 to just under 80 at x = 4095;
    // x = 2048 gives 50.
    var tau = 20 + 60 * x[i] / 4096.0; // channels
    // Inverse-transform sampling draws an exponential arrival time with mean tau, capped at
    // channel 4095.
    dt[i] = (ushort)Math.Min(4095, -tau * Math.Log(1 - rnd.NextDouble()));
}
// Entry m is the index of the first photon of millisecond m (m = 1 gives 2000), which spreads the
// photons evenly over 100 ms.
var msIndex = Enumerable.Range(0, ms).Select(m => (ulong)(m * photons / ms)).ToArray();
var path = Path.GetFullPath(Path.Combine(outDir, "example.photons"));
new H5File { ["photons"] = new H5Group { ["x"] = x, ["y"] = y, ["dt"] = dt, ["ms"] = msIndex } }.Write(path);

// File bots: index, then the first half of the recording.
using var reader = new D7FileReader(path, "", "");
// The reader is wrapped in a ForkyVar so several bots can link to the same instance.
var fileVar = new ForkyVar<D7FileReader>(reader);
var msBot = new MsIndexReaderBot();
fileVar.Link(msBot.D7FileReaderRef);
// The index bot runs first so that its MsIndex has a value before it is linked into the photon
// reader.
await msBot.RunAsync();
var photonsBot = new XYDeltaTReaderBot();
fileVar.Link(photonsBot.D7FileReaderRef);
msBot.MsIndex.Link(photonsBot.MsIndexRef);
new ForkyVar<TimeSpan>(TimeSpan.Zero).Link(photonsBot.OffsetRef);
// An offset of 0 and a duration of 50 ms select the first half of the 100 ms recording.
new ForkyVar<TimeSpan>(TimeSpan.FromMilliseconds(50)).Link(photonsBot.DurationRef);
await photonsBot.RunAsync();
Console.WriteLine($"file: {msBot.Duration.Value.TotalMilliseconds} ms, window {photonsBot.Offset.Value.TotalMilliseconds}-" +
                  $"{(photonsBot.Offset.Value + photonsBot.Duration.Value).TotalMilliseconds} ms: {photonsBot.X.Length} photons");

// Image bots: orient, 64 x 64 image, per-pixel sorted arrival times, their medians.
var orient = new XYOrientBot();
photonsBot.X.Link(orient.XIn);
photonsBot.Y.Link(orient.YIn);
new ForkyVar<Dravario.FLIM.ImageOrientation>(new(90, false, false)).Link(orient.OrientationRef);
var hist = new XYHistBot();
orient.XOut.Link(hist.XPtr);
orient.YOut.Link(hist.YPtr);
new ForkyVar<int>(64).Link(hist.BinningRef);
var sort = new ZSortBot();
orient.XOut.Link(sort.XPtr);
orient.YOut.Link(sort.YPtr);
photonsBot.DeltaT.Link(sort.ZPtr);
// The sort bot takes the histogram's counts, bin axis and total so it can group each pixel's
// arrival times together.
hist.Counts.Link(sort.CountsPtr);
hist.BinAxis2D.Link(sort.BinAxis2DRef);
hist.Total.Link(sort.TotalCountsRef);
var median = new ZSortedFuncBot<double>();
hist.Counts.Link(median.CountsPtr);
sort.Offsets.Link(median.OffsetsPtr);
sort.ZSorted.Link(median.ZSortedPtr);
// The middle element of each pixel's sorted times serves as its median; an empty pixel gives 0,
// and four times give the element at index 2.
new ForkyVar<Func<ReadOnlyMemory<uint>, double>>(m => m.Length == 0 ? 0 : m.Span[m.Length / 2]).Link(median.FuncRef);
var window = new ZSortedSubRangeBot();
hist.Counts.Link(window.CountsPtr);
sort.Offsets.Link(window.OffsetsPtr);
sort.ZSorted.Link(window.ZSortedPtr);
new ForkyVar<uint>(10).Link(window.ZMinRef);
new ForkyVar<uint>(100).Link(window.ZMaxRef);
var select = new SelectCountsBot();
hist.Counts.Link(select.TotalPtr);
new ForkyVar<bool>(false).Link(select.UseGatedRef);
// The six linked bots run as one graph.
await new ForkyGraph(orient, hist, sort, median, window, select).Execute();
Console.WriteLine($"image: {hist.BinAxis2D.Value.X.Bins}x{hist.BinAxis2D.Value.X.Bins} pixels, " +
                  $"{hist.Total.Value} photons, counts {hist.Min.Value}-{hist.Max.Value}");

// Histogram bots.
var decay = new DecayHistogramBot();
photonsBot.DeltaT.Link(decay.DeltaTPtr);
var intensity = new IntensityHistogramBot();
select.Counts.Link(intensity.CountsPtr);
var lifetime = new LifetimeHistogramBot();
median.Result.Link(lifetime.LifetimePtr);
hist.Counts.Link(lifetime.CountsPtr);
await new ForkyGraph(decay, intensity, lifetime).Execute();
Console.WriteLine($"decay histogram: {decay.Counts.Length} bins up to channel {decay.MaxChannel.Value}; " +
                  $"intensity up to {intensity.Max.Value}; lifetime histogram up to channel {lifetime.MaxChannel.Value}");

// Render and save the bitmaps.
var response = FlimRenderer.RenderFlimImage(new FlimRenderRequest { X = x, Y = y, Dt = dt, SpatialBinning = 256 });
response.IntensityBitMap!.Save(Path.Combine(outDir, "intensity.png"));
response.LifetimeBitMap!.Save(Path.Combine(outDir, "lifetime.png"));
Console.WriteLine($"rendered 256x256: intensity.png, lifetime.png in {Path.GetFullPath(outDir)}");

// Tail fit of the decays of three pixels on the ring: left, middle, right.
const int channels = 512;
var columns = new[] { 40, 128, 216 };
var decays = new int[columns.Length * channels];
for (var i = 0; i < photons; i++)
{
    // Dividing x by 16 maps it to one of 256 columns, and photons in any row of the three chosen
    // columns count. Times of 512 channels or more are dropped.
    var p = Array.IndexOf(columns, x[i] / 16);
    if (p >= 0 && dt[i] < channels) decays[p * channels + dt[i]]++;
}
// Each column gets two parameters, starting at 1 and 10; the second of each pair is printed as its
// lifetime.
var fit = columns.SelectMany(_ => new[] { 1.0, 10.0 }).ToArray();
TailEmFit.Fit(1, channels, decays, fit, 100);
for (var p = 0; p < columns.Length; p++)
    Console.WriteLine($"tail fit, column {columns[p]}: lifetime {fit[2 * p + 1]:0.0} channels (true {20 + 60 * (columns[p] * 16 + 8) / 4096.0:0.0})");

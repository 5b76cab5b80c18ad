/*
 * Checks the per-pixel photon containers, the FLIM renderer and the tail fit. FlimImageBuilder
 * takes counts per pixel, is filled one value at a time, and builds an image whose pixels are
 * sorted. Sorted2D bins coordinate arrays of several element types into a grid. The renderer needs
 * a headless Avalonia platform to create its bitmaps.
 */
using Avalonia;
using Avalonia.Headless;
using Dravario.FLIM.Fit;
using Dravario.FLIM.Renderer;

namespace Dravario.FLIM.Tests;

public class ImageAndFitTests
{
    [Fact]
    public void BuilderSortsPixelsForSubRangeAndMedian()
    {
        var builder = new FlimImageBuilder<int>(new[,] { { 3, 0 }, { 1, 2 } });
        foreach (var (x, y, v) in new[] { (0, 0, 9), (0, 0, 1), (0, 0, 5), (1, 0, 4), (1, 1, 8), (1, 1, 2) })
            builder.Fill(x, y, v);
        var image = builder.Build();

        Assert.Equal(new[] { 1, 5, 9 }, image[0, 0].ToArray());
        // Median takes the element at index count / 2 of the sorted pixel: 5 of {1, 5, 9}, 8 of
        // {2, 8}, and 0 for the empty pixel.
        Assert.Equal(new[,] { { 5, 0 }, { 4, 8 } }, image.Median());
        Assert.Equal(new[,] { { 3, 0 }, { 1, 2 } }, image.Intensity);
        // SubRange keeps values from min up to but not including max, so (2, 9) keeps only 5 of
        // {1, 5, 9}.
        Assert.Equal(new[] { 5 }, image.SubRange(2, 9)[0, 0].ToArray());
        // Repeated values at the bounds: all copies of min are kept, none of max.
        var repeated = new FlimImageBuilder<int>(new[,] { { 7 } });
        foreach (var v in new[] { 3, 1, 3, 3, 7, 7, 3 })
            repeated.Fill(0, 0, v);
        Assert.Equal(new[] { 3, 3, 3, 3 }, repeated.Build().SubRange(3, 7)[0, 0].ToArray());
        Assert.Equal(new[] { (0, 0), (1, 0), (1, 1) }, image.NonEmptyPixels);
    }

    [Fact]
    public void RendersIntensityAndLifetimeBitmaps()
    {
        // The lock keeps tests running in parallel from setting up the application twice. Headless
        // drawing is turned off so that Skia draws the bitmaps.
        lock (typeof(AppBuilder))
        {
            if (Application.Current == null)
                AppBuilder.Configure<Application>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).SetupWithoutStarting();
        }
        // Photons only in the left half, arriving later towards the bottom.
        var x = Enumerable.Range(0, 4000).Select(i => (ushort)(i % 2048)).ToArray();
        var y = Enumerable.Range(0, 4000).Select(i => (ushort)(i * 7 % 4096)).ToArray();
        var dt = y.Select(v => (ushort)(v / 16)).ToArray();
        var response = FlimRenderer.RenderFlimImage(new FlimRenderRequest { X = x, Y = y, Dt = dt, SpatialBinning = 16 });

        Assert.Equal(4000, response.IntensityData!.Cast<int>().Sum());
        // Every x is below 2048, so column 12 of the 16 is empty. dt grows with y, so row 15 has a
        // longer lifetime than row 0.
        Assert.Equal(0, response.IntensityData[12, 5]);
        Assert.True(response.LifetimeData![3, 15] > response.LifetimeData[3, 0]);
        Assert.Equal(new PixelSize(16, 16), response.IntensityBitMap!.PixelSize);
        Assert.Equal(new PixelSize(16, 16), response.LifetimeBitMap!.PixelSize);
    }

    [Fact]
    public void NativeAndManagedSortsAgree()
    {
        var rnd = new Random(3);
        var x = Enumerable.Range(0, 2000).Select(_ => (ushort)rnd.Next(0, 300)).ToArray();
        var y = Enumerable.Range(0, 2000).Select(_ => (ushort)rnd.Next(0, 300)).ToArray();
        var t = Enumerable.Range(0, 2000).Select(_ => rnd.Next(0, 1000)).ToArray();

        // The arguments give an x range of 0 to 256 in 8 bins and a y range of 0 to 256 in 4 bins;
        // the ushort, int and byte inputs must give the same grid.
        var native = Sorted2D<int>.New(x, y, t, 0, 256, 8, 0, 256, 4);
        var managed = Sorted2D<int>.New(x.Select(v => (int)v).ToArray(), y.Select(v => (int)v).ToArray(), t, 0, 256, 8, 0, 256, 4);
        var bytes = Sorted2D<int>.New(x.Select(v => (byte)Math.Min(v, (ushort)255)).ToArray(), y.Select(v => (byte)Math.Min(v, (ushort)255)).ToArray(), t, 0, 256, 8, 0, 256, 4);

        Assert.Equal(managed.Counts, native.Counts);
        Assert.Equal(managed.Offsets, native.Offsets);
        // Values can be longer than the photons kept, so only its first Total entries are
        // compared.
        Assert.Equal(managed.Values, native.Values.Take(native.Total));
        Assert.Equal(2000, bytes.Total); // bytes never reach 256
        // Photons at 256 and above are left out.
        Assert.Equal(x.Zip(y).Count(p => p.First < 256 && p.Second < 256), native.Total);

        native.SortPixels();
        var pixel = native[3, 2].ToArray();
        Assert.Equal(pixel.Order(), pixel);
        // Bins are 256 / 8 = 32 wide in x and 256 / 4 = 64 in y, which is where the filter's
        // divisors come from.
        Assert.Equal(t.Where((_, i) => x[i] / 32 == 3 && y[i] / 64 == 2).Order(), pixel);

        var copy = new Sorted2D<int>(native.Counts, native.Values);
        // Offsets follow from Counts alone, so a copy built from Counts and Values gets the same
        // ones.
        Assert.Equal(native.Offsets, copy.Offsets);
    }

    [Fact]
    public void TailFitFindsTheLifetimeOfASyntheticDecay()
    {
        const int channels = 256;
        // Two pixels: lifetimes of 20 and 50 channels, rising for 5 channels, with a flat background.
        var decays = new int[2 * channels];
        foreach (var (p, tau) in new[] { (0, 20.0), (1, 50.0) })
            for (var t = 0; t < channels; t++)
                decays[p * channels + t] = (int)(t < 5 ? 1000.0 * t / 5 : 10000 * Math.Exp(-(t - 5) / tau)) + 10;
        var x = new[] { 1.0, 10.0, 1.0, 10.0 };

        // The parameters come in pairs, one pair per pixel, and the second of each pair is the
        // lifetime in channels, started at 10 for both pixels.
        TailEmFit.Fit(1, channels, decays, x, 200);

        Assert.InRange(x[1], 19, 21);
        Assert.InRange(x[3], 48, 52);
        // Arrays whose sizes do not fit the channel count are refused with an ArgumentException.
        Assert.Throws<ArgumentException>(() => TailEmFit.Fit(1, channels, new int[10], new double[2], 1));
    }
}

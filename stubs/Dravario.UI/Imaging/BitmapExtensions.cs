// Stand-in for the maker's imaging helpers: turns [x, y] arrays into 32-bit BGRA bitmaps.
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Dravario.UI.Imaging;

public static class BitmapExtensions
{
    /// <summary>A grey-scale image, black at the smallest value and white at the largest.</summary>
    public static WriteableBitmap ToWritableBitmap(this int[,] data)
    {
        var (min, max) = Range(data);
        return Render(data, (x, y) =>
        {
            var g = (byte)(255 * Scale(data[x, y], min, max));
            return (g, g, g);
        });
    }

    /// <summary>
    /// Colours each value with a blue-to-red look-up table over the 1st to 99th percentile of the
    /// values of lit pixels; the brightness follows the intensity of the same pixel.
    /// </summary>
    public static WriteableBitmap ToWritableBitmapIntensityWeighted(this int[,] data, int[,] intensity)
    {
        var lit = new List<int>();
        for (var x = 0; x < data.GetLength(0); x++)
        for (var y = 0; y < data.GetLength(1); y++)
            if (intensity[x, y] > 0) lit.Add(data[x, y]);
        lit.Sort();
        var (min, max) = lit.Count == 0 ? (0, 0) : (lit[lit.Count / 100], lit[lit.Count * 99 / 100]);
        var (_, maxIntensity) = Range(intensity);
        return Render(data, (x, y) =>
        {
            var (r, g, b) = Lut(Scale(data[x, y], min, max));
            var w = Scale(intensity[x, y], 0, maxIntensity);
            return ((byte)(r * w), (byte)(g * w), (byte)(b * w));
        });
    }

    private static (int min, int max) Range(int[,] data)
    {
        var min = int.MaxValue;
        var max = int.MinValue;
        foreach (var v in data)
        {
            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }
        return data.Length == 0 ? (0, 0) : (min, max);
    }

    private static double Scale(int v, int min, int max) => max > min ? Math.Clamp((double)(v - min) / (max - min), 0, 1) : 0;

    /// <summary>Blue (0) through cyan, green and yellow to red (1).</summary>
    private static (byte r, byte g, byte b) Lut(double t)
    {
        var h = (1 - t) * 240; // hue in degrees
        var x = 1 - Math.Abs(h / 60 % 2 - 1);
        (double r, double g, double b) = h switch
        {
            < 60 => (1d, x, 0d),
            < 120 => (x, 1d, 0d),
            < 180 => (0d, 1d, x),
            _ => (0d, x, 1d),
        };
        return ((byte)(255 * r), (byte)(255 * g), (byte)(255 * b));
    }

    private static unsafe WriteableBitmap Render(int[,] data, Func<int, int, (byte r, byte g, byte b)> pixel)
    {
        int w = data.GetLength(0), h = data.GetLength(1);
        var bitmap = new WriteableBitmap(new PixelSize(Math.Max(w, 1), Math.Max(h, 1)), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using var fb = bitmap.Lock();
        for (var y = 0; y < h; y++)
        {
            var row = (byte*)fb.Address + y * fb.RowBytes;
            for (var x = 0; x < w; x++)
            {
                var (r, g, b) = pixel(x, y);
                row[4 * x] = b;
                row[4 * x + 1] = g;
                row[4 * x + 2] = r;
                row[4 * x + 3] = 255;
            }
        }
        return bitmap;
    }
}

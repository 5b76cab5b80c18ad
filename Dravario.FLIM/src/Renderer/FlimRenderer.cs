/*
 * Turns a photon list into intensity and lifetime images in three timed stages. It counts photons
 * per spatial bin, places each photon's Dt value into its bin and sorts the bins, then takes each
 * bin's median Dt as lifetime. Finally it draws both bitmaps, the lifetime one weighted by
 * intensity.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Skia;
using Dravario.Base.Forky;
using Dravario.Base.Histogram;
using Dravario.UI.Imaging;
using SkiaSharp;

namespace Dravario.FLIM.Renderer;

/// <summary>
/// Is a facility class aggregating all the rendering procedures in the FLIM renderer 
/// </summary>
public class FlimRenderer
{
    /// <summary>
    /// Renders the FLIM image according to the supplied rendering parameters
    /// </summary>
    /// <param name="request">Contains all rendering</param>
    public static FlimRenderResponse RenderFlimImage(FlimRenderRequest request)
    {
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        
        var histogram = new Histogram2D<int>(0, 4096, (int)request.SpatialBinning);
        for (var i = 0; i < request.X.Length; i++)
        {
            histogram.Fill(request.X[i], request.Y[i]);
        }

        var intensity = histogram.Value!;

        stopwatch.Stop();
        var histogramTime = stopwatch.ElapsedMilliseconds;
        Console.WriteLine($"Histogramming took: {histogramTime}ms");
        stopwatch.Restart();
        
        // Coordinates per bin, e.g. SpatialBinning 256 gives 16, so X 35 falls in bin 2; this must
        // agree with the histogram's bins because the builder sized each pixel from those counts
        // and takes exactly that many fills.
        var binning = (int)(4096u / request.SpatialBinning);
        var flimBuilder = new FlimImageBuilder<int>(intensity);
        for (var i = 0; i < request.X.Length; i++)
        {
            flimBuilder.Fill(request.X[i]/binning, request.Y[i]/binning, request.Dt[i]);
        }

        // Build sorts each pixel's Dt values, which Median relies on.
        var flim = flimBuilder.Build();

        stopwatch.Stop();
        var flimsortTime = stopwatch.ElapsedMilliseconds;
        Console.WriteLine($"flimsort took: {flimsortTime}ms");
        stopwatch.Restart();
        
        var results = flim.Median();
        var histo = flim.Intensity;
        var response = new FlimRenderResponse
        {
            IntensityData = histo,
            IntensityBitMap = histo.ToWritableBitmap(),
            LifetimeBitMap = results.ToWritableBitmapIntensityWeighted(histo),
            LifetimeData = results
        };
        
        stopwatch.Stop();
        var responseMessageTime = stopwatch.ElapsedMilliseconds;
        Console.WriteLine($"response Mesage incl. LUT took: {responseMessageTime}ms");
        stopwatch.Restart();
        
        // Sums the three stage times; the console is the only place they are reported.
        var totalTime = histogramTime + flimsortTime + responseMessageTime;
        Console.WriteLine($"Total rendering took: {totalTime}ms");
        return response;
    }
}

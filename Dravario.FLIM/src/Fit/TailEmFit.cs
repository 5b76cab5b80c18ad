
namespace Dravario.FLIM.Fit;

/// <summary>
/// Produces "the tails" quick fit by training the tail model with exponential decay function and a background noise.
/// </summary>
public static class TailEmFit
{
    /// <summary>
    /// Fits every pixel's decay with a multi-component exponential tail model,
    /// splitting the pixels into chunks that are fitted in parallel.
    /// </summary>
    /// <param name="components">the number of exponential components</param>
    /// <param name="channels">the number of time channels per decay</param>
    /// <param name="decays">the decays of all pixels, one after another</param>
    /// <param name="x">the (amplitude, lifetime) pairs per component and pixel; holds the start values and receives the results</param>
    /// <param name="iterations">the fit iterations</param>
    /// <exception cref="ArgumentException">components or channels are not positive, or decays holds fewer values than the pixels need</exception>
    public static unsafe void Fit(int components, int channels, int[] decays, double[] x, int iterations)
    {
        if (components <= 0 || channels <= 0)
            throw new ArgumentException("components/channels must be positive");

        int xSize = 2 * components;       // (amplitude, lifetime) per component
        // A remainder of x that does not fill a whole pixel is ignored.
        int pixels = x.Length / xSize;    // one solution per pixel

        if (pixels <= 0) return;

        // Checked in long so large pixel counts cannot overflow.
        if ((long)pixels * channels > decays.Length)
            throw new ArgumentException("decays must hold channels values for every pixel", nameof(decays));

        // The arrays stay pinned for the whole Parallel.For, because it returns only after every
        // chunk is done.
        fixed (int* dPtr0 = decays)
        fixed (double* xPtr0 = x)
        {
            var dPtr = (IntPtr)dPtr0;
            var xPtr = (IntPtr)xPtr0;
            // At most one chunk per pixel, so each chunk gets at least one pixel when there are
            // fewer pixels than cores.
            int chunks = Math.Min(pixels, Math.Max(1, Environment.ProcessorCount));
            Parallel.For(0, chunks, ci =>
            {
                // Splits pixels evenly, e.g. 10 pixels in 4 chunks gives starts 0, 2, 5 and 7.
                int range0 = (int)((long)ci * pixels / chunks);
                int range1 = (int)((long)(ci + 1) * pixels / chunks);
                
                if (range1 <= range0) return;

                var pd = (int*)dPtr;
                var px = (double*)xPtr;
                var cd = pd + (long)range0 * channels;
                var cx = px + (long)range0 * xSize;

                // The same cx is both the start values and the output, so the results overwrite
                // the start values in place.
                NativeMethods.ExpTailEmFit(components, channels, range1 - range0, cd, cx, iterations, cx);
            });
        }
    }
}

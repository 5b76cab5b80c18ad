/*
 * Holds rendered intensity and lifetime bitmaps with their pixel data, any of which may be null.
 */
using Avalonia.Media.Imaging;

namespace Dravario.FLIM.Renderer;

public struct FlimRenderResponse
{
    public WriteableBitmap? IntensityBitMap;

    public int[,]? IntensityData;

    public WriteableBitmap? LifetimeBitMap;

    public int[,]? LifetimeData;
}

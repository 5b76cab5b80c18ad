/*
 * Holds FLIM render inputs and outputs: photon arrays with options going in, intensity and
 * lifetime bitmaps with their grids coming out, and the allowed binning sizes.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Dravario.Base.Histogram;

namespace Dravario.FLIM.Renderer;

public struct FlimRenderRequest
{
	public ushort[] X;
	public ushort[] Y;
	public ushort[] Dt;
	public uint SpatialBinning;
	public bool AutoContrast;
}

public struct FlimRenderResponse
{
	public WriteableBitmap IntensityBitMap;
	public int[,] IntensityData;

	public WriteableBitmap LifetimeBitMap;
	public int[,] LifetimeData;
}

/// <summary>
/// Each member's value equals the size in its name.
/// </summary>
public enum FlimRendererBinnings : int
{
	_128 = 128,
	_256 = 256,
	_512 = 512,
	_1024 = 1024,
	_2048 = 2048,
	_4096 = 4096,
}

/*
 * Bundles the photons and display options for one render call. X, Y and Dt are parallel arrays in
 * which index i describes one photon.
 */
namespace Dravario.FLIM.Renderer;

/// <summary>
/// Copies of this struct hold the same array references, so a change to an element through one copy
/// is seen by all.
/// </summary>
public struct FlimRenderRequest
{
    /// <summary>
    /// An array containing x values of photons that are asked for rendering.
    /// </summary>
    public ushort[] X;

    /// <summary>
    /// An array containing y values of photons that are asked for rendering.
    /// </summary>
    public ushort[] Y;

    /// <summary>
    /// An array containing dt values (that are dynamic nanotimes) of photons that are
    /// asked for rendering.
    /// </summary>
    public ushort[] Dt;

    /// <summary>
    /// A spatial binning (number of pixels that are grouped together).
    /// </summary>
    public uint SpatialBinning;

    /// <summary>
    /// A flag that indicates whether the colors of the image can be adjusted automatically
    /// for the best visual result. It is assumed that photons are unevenly distributed
    /// across the image's pixels.
    /// </summary>
    public bool AutoContrast;
}

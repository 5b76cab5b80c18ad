/*
 * A pixel position with its photon count, ordered by count alone.
 */
namespace Dravario.FLIM;

internal struct IntensityPixel : IComparable<IntensityPixel>
{
    public int Intensity;
    public int X;
    public int Y;
    public readonly int CompareTo(IntensityPixel other) => Intensity.CompareTo(other.Intensity);
}

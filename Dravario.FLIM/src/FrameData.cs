/*
 * Holds one frame's photon coordinates and arrival times with its time window.
 */
namespace Dravario.FLIM;

public readonly record struct FrameData(ushort[] X, ushort[] Y, uint[] Dt, double OffsetMs, double DurationMs)
{
    public int Photons => X.Length;
    public long Bytes => X.Length * (long)sizeof(ulong);
}

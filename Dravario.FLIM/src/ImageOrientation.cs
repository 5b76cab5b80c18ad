/*
 * Maps a pixel in a d-by-d square through optional flips, then a rotation of 90, 180 or 270
 * degrees; other angles leave it unrotated.
 */
namespace Dravario.FLIM;

public readonly record struct ImageOrientation(int Rotation, bool FlipX, bool FlipY)
{
    public static readonly ImageOrientation Identity = new(0, false, false);

    public bool IsIdentity => Norm(Rotation) == 0 && !FlipX && !FlipY;

    /// <summary>
    /// Brings any angle, negatives too, into 0..359, so -90 becomes 270.
    /// </summary>
    private static int Norm(int r) => ((r % 360) + 360) % 360;

    public void Map(int x, int y, int d, out int ox, out int oy)
    {
        int m = d - 1;
        if (FlipX) x = m - x;
        if (FlipY) y = m - y;
        switch (Norm(Rotation))
        {
            case 90:  ox = y; oy = m - x; break;
            case 180: ox = m - x; oy = m - y; break;
            case 270: ox = m - y; oy = x; break;
            default:  ox = x; oy = y; break;
        }
    }
}

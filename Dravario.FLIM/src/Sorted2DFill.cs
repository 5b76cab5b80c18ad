using System.Numerics;

namespace Dravario.FLIM;

public partial class Sorted2D<T>
{
    /// <summary>
    /// The managed path of New: counts the photons per bin, then writes the values grouped by bin
    /// in layout order, keeping the input order within a bin. Photons outside the ranges are left
    /// out.
    /// </summary>
    private void Fill<XY>(IReadOnlyList<XY> x, IReadOnlyList<XY> y, IReadOnlyList<T> t,
        double minX, double maxX, double minY, double maxY) where XY : INumber<XY>
    {
        var n = x.Count;
        var bins = new (int x, int y)[n];
        for (var i = 0; i < n; i++)
        {
            var bx = (int)Math.Floor((double.CreateTruncating(x[i]) - minX) * BinsX / (maxX - minX));
            var by = (int)Math.Floor((double.CreateTruncating(y[i]) - minY) * BinsY / (maxY - minY));
            bins[i] = bx < 0 || by < 0 || bx >= BinsX || by >= BinsY ? (-1, -1) : (bx, by);
            if (bins[i].x >= 0) _counts[bx, by]++;
        }

        FillOffsetsFromCounts();
        _values = new T[_counts.Cast<int>().Sum()];
        var next = (int[,])_offsets.Clone();
        for (var i = 0; i < n; i++)
        {
            var (bx, by) = bins[i];
            if (bx >= 0) _values[next[bx, by]++] = t[i];
        }
    }

    /// <summary>Lays the bins out one after another in [x, y] order, each starting where the one before ends.</summary>
    private void FillOffsetsFromCounts()
    {
        var offset = 0;
        for (var binX = 0; binX < BinsX; binX++)
        for (var binY = 0; binY < BinsY; binY++)
        {
            _offsets[binX, binY] = offset;
            offset += _counts[binX, binY];
        }
    }
}

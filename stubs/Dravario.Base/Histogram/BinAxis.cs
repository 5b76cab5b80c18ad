// Stand-in for the maker's histogram axes: equal bins over [Min, Max).
namespace Dravario.Base.Histogram;

public class BinAxis(double min, double max, int bins)
{
    public double Min { get; } = min;
    public double Max { get; } = max;
    public int Bins { get; } = bins;

    /// <summary>The bin of value; below Min or at and above Max it falls outside 0..Bins-1.</summary>
    public int FindBin(double value) => (int)Math.Floor((value - Min) * Bins / (Max - Min));
}

/// <summary>A square grid with the same axis for X and Y; bins are numbered row by row (y * bins + x).</summary>
public class BinAxis2D(BinAxis x)
{
    public BinAxis X { get; } = x;

    public int TotalBins => X.Bins * X.Bins;

    /// <summary>The linear bin of (x, y), or -1 outside the grid.</summary>
    public int FindValidBin(double x, double y)
    {
        var bx = X.FindBin(x);
        var by = X.FindBin(y);
        if (bx < 0 || by < 0 || bx >= X.Bins || by >= X.Bins) return -1;
        return by * X.Bins + bx;
    }
}

/// <summary>Counts (x, y) points on a square grid; Value is indexed [x, y].</summary>
public class Histogram2D<T>(double min, double max, int bins) where T : System.Numerics.INumber<T>
{
    private readonly BinAxis _axis = new(min, max, bins);

    public T[,] Value { get; } = new T[bins, bins];

    public void Fill(double x, double y)
    {
        var bx = _axis.FindBin(x);
        var by = _axis.FindBin(y);
        if (bx < 0 || by < 0 || bx >= bins || by >= bins) return;
        Value[bx, by]++;
    }
}

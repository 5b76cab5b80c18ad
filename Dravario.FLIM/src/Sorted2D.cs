/*
 * Groups values by a 2D bin of their x and y coordinates into one flat array, with a per-bin count
 * and start offset that let the indexer return a bin as a span. New tries native routines for
 * three fixed type combinations and otherwise uses the generic Fill. The counts-based constructor
 * takes values already laid out bin by bin. SortPixels then sorts each bin's range in place.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Dravario.FLIM;

/// <summary>
/// A set of arrays that are 2D sorted, suitable for histogramming and any other spatial distribution analysis.
/// </summary>
public partial class Sorted2D<T> where T:IComparable<T>
{
    private static readonly int[,] EmptyOffsets = new int[0,0];
    private readonly int[,] _counts;
    private readonly int[,] _offsets = EmptyOffsets;
    private T[] _values;
    
    public int BinsX => _counts.GetLength(0);
    public int BinsY => _counts.GetLength(1);
    public bool IsEmpty => _values.Length == 0 || BinsX == 0 || BinsY == 0;
    public int Width => BinsX;
    public int Height => BinsY;
    public ReadOnlySpan<T> this[int binX, int binY] => _values.AsSpan(_offsets[binX, binY], _counts[binX, binY]);
    public int[,] Counts => _counts;
    public int[,] Offsets => _offsets;
    public T[] Values => _values;

    /// <summary>
    /// Square binning: the same range and bin count on both axes.
    /// </summary>
    public static Sorted2D<T> New<XY>(IReadOnlyList<XY> x, IReadOnlyList<XY> y, IReadOnlyList<T> t, double minXY, double maxXY, int binsXY)
        where XY:INumber<XY> => New(x, y, t, minXY, maxXY, binsXY, minXY, maxXY, binsXY);
    
    public static Sorted2D<T> New<XY>(IReadOnlyList<XY> x, IReadOnlyList<XY> y, IReadOnlyList<T> t, double minX, double maxX, int binsX, double minY, double maxY, int binsY)
        where XY:INumber<XY>
    {
        var n = x.Count;
        if (n != y.Count || n != t.Count)
            throw new ArgumentException("X, Y and T to be same length");

        var didAccelerated = true;
        var result = new Sorted2D<T>(binsX, binsY);
        // there has to be a generic way, but I'm so disappointed with C#
        if (x is ushort[] xs && y is ushort[] ys && t is ushort[] ts && result._values is ushort[] values)
        {
            var xsorted = new ushort[n];
            // The native call takes the y axis before x and writes into result._counts and
            // xsorted, which then replaces _values.
            NativeMethods.Sort2Du16u16(n, ys, xs, ts, minY, maxY, binsY, minX, maxX, binsX, result._counts, xsorted); 
            result._values = (T[])(object)xsorted;
        }
        else if (x is ushort[] xs1 && y is ushort[] ys1 && t is int[] ts1 && result._values is int[] values1)
        {
            var xsorted = new int[n];
            NativeMethods.Sort2Du16i32(n, ys1, xs1, ts1, minY, maxY, binsY, minX, maxX, binsX, result._counts, xsorted); 
            result._values = (T[])(object)xsorted;
        }
        else if (x is byte[] xs8 && y is byte[] ys8 && t is int[] ts2 && result._values is int[] values2)
        {
            var xsorted = new int[n];
            NativeMethods.Sort2Du8i32(n, ys8, xs8, ts2, minY, maxY, binsY, minX, maxX, binsX, result._counts, xsorted);
            result._values = (T[])(object)xsorted;
        }
        else
        {
            result.Fill(x, y, t, minX, maxX, minY, maxY);
            didAccelerated = false;
        }
        
        // Offsets are derived from counts here only after a native path; the Fill path skips this
        // step.
        if (didAccelerated)
        {
            result.FillOffsetsFromCounts();
        }

        return result;
    }
    
    public Sorted2D() : this(0, 0) {}
    
    /// <summary>
    /// Offsets are derived from counts, so values must already be grouped by bin in that same
    /// layout.
    /// </summary>
    public Sorted2D(int[,] counts, T[] values)
    {
        _counts = counts;
        _offsets = new int[counts.GetLength(0), counts.GetLength(1)];
        _values = values;
        FillOffsetsFromCounts();
    }

    protected Sorted2D(int binsX, int binsY)
    {
        _counts = new int[binsX, binsY];
        _offsets = new int[binsX, binsY];
        // An empty values array keeps IsEmpty true until values are assigned.
        _values = [];
    }
    public void SortPixels() => SortPixels(null);

    public void SortPixels(IComparer<T>? comparer)
    {
        Parallel.ForEach(NonEmpty(), ij =>
        {
            var (x, y) = ij;
            // Bins cover disjoint ranges of _values, so the parallel sorts never touch each
            // other's elements.
            Array.Sort(_values, _offsets[x, y], _counts[x, y], comparer);
        });
    }

    public IEnumerable<(int binX, int binY)> NonEmpty()
    {
        for (var binX = 0; binX < BinsX; binX++)
        for (var binY = 0; binY < BinsY; binY++)
        {
            if (_counts[binX, binY] == 0) continue;
            yield return (binX, binY);
        }
    }

    /// <summary>
    /// Takes the end of the bin at (BinsX-1, BinsY-1) as the value count, which relies on that bin
    /// being laid out last.
    /// </summary>
    public int Total => IsEmpty ? 0 : _offsets[BinsX-1, BinsY-1] + _counts[BinsX-1, BinsY-1];
}

/*
 * Stores photons per pixel as segments of shared arrays, each sorted ascending, and derives views
 * from them. FlimImageBuilder takes a count per pixel, carves arrays into one segment per pixel of
 * that length, accepts that many Fill calls per pixel, then sorts every segment and hands its grid
 * to a FlimImage. FlimImage reports segment lengths as intensity and middle elements as medians.
 * It builds new images by mapping each non-empty segment, as SubRange does to cut a value window
 * out without copying.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Dravario.Base.Histogram;
using Dravario.FLIM.Renderer;

namespace Dravario.FLIM;

/// <summary>
/// A collection of photons organized by their FLIM pixel location into bins, that are sorted.
/// T - is the inner value datatype used to store and sort the photons by.
/// </summary>
public class FlimImage<T>(ArraySegment<T>[,] data) where T : IComparable<T>, IEquatable<T>
{
    public ArraySegment<T>[,] Data { get; init; } = data;
    public int Width => Data.GetLength(0);
    public int Height => Data.GetLength(1);
    public ArraySegment<T> this[int x, int y] => Data[x, y];
    public ArraySegment<T> this[(int x, int y) xy] => Data[xy.x, xy.y];

    public FlimImage<T> SubRange(T min, T max, ParallelOptions? parallelOptions = null)
    {
        return Select(SubRangeSelector, parallelOptions);

        ArraySegment<T> SubRangeSelector(ArraySegment<T> segment)
        {
            var buffer = segment.Array;
            // A negative result is the bitwise complement of the insertion point, so -a - 1 turns
            // it into the index where min would go. A repeated value gives any of its copies, so
            // the index steps back to the first one.
            var a = Array.BinarySearch(buffer, segment.Offset, segment.Count, min);
            if (a < 0)
                a = -a - 1;
            while (a > segment.Offset && buffer[a - 1].Equals(min))
                a--;
            // The same step for max moves to its first copy, so values equal to max are left out:
            // for [1,3,3,5] with min 3 and max 5 the result holds just the two 3s.
            var b = Array.BinarySearch(buffer, segment.Offset, segment.Count, max);
            if (b < 0)
                b = -b - 1;
            while (b > segment.Offset && buffer[b - 1].Equals(max))
                b--;

            // Ordering the two ends keeps a min above max from producing a negative count.
            var start = Math.Min(a, b);
            var end = Math.Max(a, b);
            return new ArraySegment<T>(buffer, start, end - start);
        }
    }
    
    public FlimImage<T> Select(Func<ArraySegment<T>, ArraySegment<T>> selector, ParallelOptions? parallelOptions = null)
    {
        parallelOptions ??= new ParallelOptions();

        // Every cell is copied first so empty pixels keep their segment; only non-empty ones go
        // through the selector, each cell written by exactly one parallel task.
        var newData = new ArraySegment<T>[Width, Height];
        for (var i = 0; i < Width; i++)
        for (var j = 0; j < Height; j++)
        {
            newData[i, j] = Data[i, j];
        }

        Parallel.ForEach(NonEmptyPixels, parallelOptions, ij => 
        {
            var (i, j) = ij;
            newData[i, j] = selector(newData[i, j]);
        });

        return new FlimImage<T>(newData);
    }
    
    public T[,] Median()
    {
        var results = new T[Width, Height];
        for (var i = 0; i < Width; i++)
        for (var j = 0; j < Height; j++)
        {
            var pixel = this[i, j];
            if (pixel.Count == 0)
                continue;
            // The middle element of the sorted segment; for an even count this is the upper of the
            // two middle values, e.g. index 2 of 4. Empty pixels stay default(T).
            results[i, j] = pixel[pixel.Count/2]; 
        }

        return results;
    }

    public IEnumerable<(int x, int y)> NonEmptyPixels => EnumerateNonEmptryPixels();
    public IEnumerable<(int x, int y)> AllPixels => EnumerateAllPixels();
    private int[,]? _intensity;
    public int[,] Intensity => _intensity ??= GetIntensity();
    
    public IEnumerable<(int x, int y)> EnumerateNonEmptryPixels()
    {
        for (var i = 0; i < Width; i++)
        for (var j = 0; j < Height; j++)
        {
            if (Data[i, j].Count <= 0) continue;
            yield return (i, j);
        }
    }
    
    public IEnumerable<(int x, int y)> EnumerateAllPixels()
    {
        for (var i = 0; i < Width; i++)
        for (var j = 0; j < Height; j++)
        {
            yield return (i, j);
        }
    }
    
    public int[,] GetIntensity()
    {
        var results = new int[Width, Height];
        for (var i = 0; i < Width; i++)
        for (var j = 0; j < Height; j++)
        {
            results[i, j] = Data[i, j].Count;
        }

        return results;
    }
}

/// <summary>
/// A class used to abstract over whether the individual Histogram2D stores
/// directly the photons data (in case we really want to minimize data movement and allocations)
/// </summary>
public class FlimImageBuilder<T> where T:IComparable<T>, IEquatable<T>
{
    public ArraySegment<T>[,] Data { get; init; }
    public int Width => Data.GetLength(0);
    public int Height => Data.GetLength(1);

    /// <summary>
    /// Per-pixel count of free slots, starting at the pixel's intensity; Fill decrements it before
    /// writing, so each segment fills from its last slot down to its first.
    /// </summary>
    private readonly int[,] _fillOffset;
    public FlimImageBuilder(int[,] intensity)
    {
        _fillOffset = (int[,])intensity.Clone();

        var w = intensity.GetLength(0);
        var h = intensity.GetLength(1);
        // Ascending order puts all zero-count pixels first and lets Partition group neighbouring
        // pixels of the sorted list into shared arrays.
        var sorted = SortByIntensity(intensity);
        Data = new ArraySegment<T>[w, h];

        var none = ArraySegment<T>.Empty;
        foreach (var (n, i, len) in Partition(sorted))
        {
            // A group with zero total reuses the empty array, and a zero-intensity pixel gets the
            // empty segment rather than a slice of a chunk.
            var chunk = n > 0 ? new T[n] : none.Array!;
            var offset = 0;
            for (int t = 0; t < len; t++)
            {
                var p = sorted[i + t];
                Data[p.X, p.Y] = p.Intensity == 0 ? none : new ArraySegment<T>(chunk, offset, p.Intensity);
                offset += p.Intensity;
            }
        }
    }

    /// <summary>
    /// Closes a group when the next pixel would push its total past maxChunk; for int that is
    /// 84988/4 = 21247 elements. A pixel larger than maxChunk sits alone, one at the very start
    /// first yields an empty (0, 0, 0) group, and the last group is always yielded.
    /// </summary>
    internal static IEnumerable<(int Total, int First, int Len)> Partition(IntensityPixel[] pixels)
    {
        var maxChunk = 84988/Marshal.SizeOf<T>();
        var total = 0;
        var first = 0;
        var len = 0;
        for (var i = 0; i < pixels.Length; i++)
        {
            var intensity = pixels[i].Intensity;
            if (total + intensity > maxChunk)
            {
                yield return (total, first, len);
                total = 0;
                first = i;
                len = 0;
            }

            total += intensity;
            len++;
        }

        yield return (total, first, len);
    }
    
    internal static IntensityPixel[] SortByIntensity(int[,] intensity)
    {
        var width = intensity.GetLength(0);
        var height = intensity.GetLength(1);
        var result = new IntensityPixel[width * height];
        var p = 0;
        for(int c = 0; c < width; c++)
        for(int r = 0; r < height; r++)
        {
            result[p++] = new IntensityPixel
            {
                Intensity = intensity[c, r],
                X = c,
                Y = r
            };
        }

        Array.Sort(result);
        return result;
    }

    /// <summary>
    /// A pixel may get at most its intensity in Fill calls; one more takes the offset below zero
    /// and the segment indexer throws, and fewer leave the first slots at default(T).
    /// </summary>
    public void Fill(int x, int y, T value)
    {
        _sorted = false;
        ref var chunk = ref Data[x, y];
        ref var fillOffset = ref _fillOffset[x, y];
        fillOffset--;
        chunk[fillOffset] = value;
    }

    private bool _sorted;
    public void Sort(ParallelOptions? options = null, IComparer<T>? comparer = null)
    {
        if (_sorted) return;
        options ??= new ParallelOptions();
        
        // Segments never overlap, so parallel sorts of ranges within one shared chunk array touch
        // disjoint elements.
        Parallel.ForEach(NonEmptyData(), options, chunk =>
        {
            Array.Sort(chunk.buffer, chunk.start, chunk.len, comparer);
        });
        _sorted = true;
    }
    
    private IEnumerable<(T[] buffer, int start, int len)> NonEmptyData()
    {
        for (var i = 0; i < Width; i++)
        for (var j = 0; j < Height; j++)
        {
            var pixel = Data[i, j];
            if (pixel is {Count: 0} || pixel.Array == null) continue;
            yield return (pixel.Array, pixel.Offset, pixel.Count);
        }
    }
    
    public FlimImage<T> Build(CancellationToken cancellationToken = default)
    {
        // A cancelled token stops the parallel sort with OperationCanceledException; the image
        // receives this builder's own Data grid, so later Fill calls change it too.
        Sort(new ParallelOptions {CancellationToken = cancellationToken});
        return new FlimImage<T>(Data);
    }
}

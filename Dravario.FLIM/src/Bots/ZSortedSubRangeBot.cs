/*
 * Finds, for every chunk of a sorted uint sequence, where two bound values fall by binary search.
 * The per-chunk search is handed to an inner ZSortedFuncBot, and each result pair is then turned
 * into a count and an offset into the sorted sequence. A run relinks the inner bot's inputs first,
 * then awaits it, then fills the buffers.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Base.Forky;

namespace Dravario.FLIM.Bots;

public class ZSortedSubRangeBot : ForkyBot
{
    protected override async Task RunIfNeeded(CancellationToken cancellationToken = default)
    {
        // Unlinking first drops the inner bot's links from an earlier run, so each run links it
        // afresh to whatever this bot's pointers currently target.
        _funcBot.CountsPtr.Unlink();
        _funcBot.OffsetsPtr.Unlink();
        _funcBot.ZSortedPtr.Unlink();

        CountsPtr.Target.Link(_funcBot.CountsPtr);
        OffsetsPtr.Target.Link(_funcBot.OffsetsPtr);
        ZSortedPtr.Target.Link(_funcBot.ZSortedPtr);

        // The bounds are read once here, so every chunk in this run is searched with the same
        // pair.
        var min = ZMinRef.Value;
        var max = ZMaxRef.Value;

        new ForkyVar<Func<ReadOnlyMemory<uint>, ValueTuple<int, int>>>(
            chunk =>
            {
                var span = chunk.Span;
                var i1 = span.BinarySearch(min);
                var i2 = span.BinarySearch(max);
                // An absent value yields BinarySearch's negative complement of its insertion index,
                // and a repeated one any of its copies: both become the index of the first value
                // not below the bound.
                if (i1 < 0) i1 = ~i1;
                while (i1 > 0 && span[i1 - 1] == min) i1--;
                if (i2 < 0) i2 = ~i2;
                while (i2 > 0 && span[i2 - 1] == max) i2--;

                // Ordering the two indices makes the pair independent of which bound is larger:
                // with chunk [10,20,30,40], min 40 and max 20 give 3 and 1, returned as (1, 3).
                return (Math.Min(i1, i2), Math.Max(i1, i2));
            }).Link(_funcBot.FuncRef);

        await _funcBot.RunAsync(cancellationToken);

        var length = _funcBot.Result.Length;
        Counts.Rent(length);
        Offsets.Rent(length);

        var counts = Counts.Span;
        var offsets = Offsets.Span;
        var subRanges = _funcBot.Result.Span;
        var chunkOffsets = OffsetsPtr.Span;

        for (var i = 0; i < length; i++)
        {
            ref var count = ref counts[i];
            ref var offset = ref offsets[i];
            var subRange = subRanges[i];

            // Counts gets the sub-range's length and Offsets its start in the sorted sequence, one
            // entry per chunk.
            count = subRange.Item2 - subRange.Item1;
            offset = chunkOffsets[i] + subRange.Item1;
        }
    }

    public ForkyPtr<int> CountsPtr { get; init; } = new();

    public ForkyPtr<int> OffsetsPtr { get; init; } = new();

    [SuppressMessage("Style", "IDE1006:Стили именования")]
    public ForkyPtr<uint> ZSortedPtr { get; init; } = new();

    [SuppressMessage("Style", "IDE1006:Стили именования")]
    public ForkyRef<uint> ZMinRef { get; init; } = new();

    [SuppressMessage("Style", "IDE1006:Стили именования")]
    public ForkyRef<uint> ZMaxRef { get; init; } = new();

    public ForkyMem<int> Counts { get; init; } = new(0);

    public ForkyMem<int> Offsets { get; init; } = new(0);

    private readonly ZSortedFuncBot<(int, int)> _funcBot = new();
}

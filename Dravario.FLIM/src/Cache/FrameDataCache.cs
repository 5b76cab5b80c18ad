/*
 * Caches frame data keyed by file, offset ticks and duration ticks under a byte budget, evicting
 * in the order frames were first stored. _frames holds the data, _order the insertion order and
 * _bytes the running total of stored FrameData.Bytes; TryGet and Store both lock _frames.
 */
namespace Dravario.FLIM.Cache;

/// <summary>
/// Keeps frames up to a total of maxBytes (FrameData.Bytes); storing past that drops the oldest
/// frames first.
/// </summary>
public class FrameDataCache(long maxBytes) : IFrameDataCache
{
    private readonly Dictionary<(string, long, long), FrameData> _frames = [];
    private readonly Queue<(string, long, long)> _order = new();
    private long _bytes;

    public bool TryGet(string file, long offsetTicks, long durationTicks, out FrameData data)
    {
        lock (_frames)
            return _frames.TryGetValue((file, offsetTicks, durationTicks), out data);
    }

    public void Store(string file, long offsetTicks, long durationTicks, in FrameData data)
    {
        var key = (file, offsetTicks, durationTicks);
        lock (_frames)
        {
            // A frame larger than the whole budget is never kept, and an existing key is left
            // untouched, keeping its place in the eviction order.
            if (data.Bytes > maxBytes || _frames.ContainsKey(key)) return;
            // The loop ends because data.Bytes is at most maxBytes, so evicting enough frames
            // always makes room.
            while (_bytes + data.Bytes > maxBytes)
            {
                _bytes -= _frames[_order.Peek()].Bytes;
                _frames.Remove(_order.Dequeue());
            }
            _frames[key] = data;
            _order.Enqueue(key);
            _bytes += data.Bytes;
        }
    }
}

// Stand-in for the maker's merge correlators: fed start and stop events in time order, they give
// the stop-minus-start differences that fall inside the window (-window, +window).
namespace Dravario.Base.Correlator;

public abstract class MergeCorrelator
{
    /// <summary>One event at timePs (stop offset already added); an event may be start and stop.</summary>
    public abstract void Process(long timePs, bool isStart, bool isStop, long windowPs, List<long> differences);

    public abstract void Reset();
}

/// <summary>Each stop pairs with the latest start before it.</summary>
public class StartStopMergeCorrelator : MergeCorrelator
{
    private long? _lastStart;

    public override void Process(long timePs, bool isStart, bool isStop, long windowPs, List<long> differences)
    {
        if (isStop && _lastStart is { } start && timePs - start < windowPs)
            differences.Add(timePs - start);
        if (isStart)
            _lastStart = timePs;
    }

    public override void Reset() => _lastStart = null;
}

/// <summary>Each stop pairs with every start inside the window, before or after it.</summary>
public class MultiStartMultiStopMergeCorrelator : MergeCorrelator
{
    private readonly Queue<long> _starts = new();
    private readonly Queue<long> _stops = new();

    public override void Process(long timePs, bool isStart, bool isStop, long windowPs, List<long> differences)
    {
        Drop(_starts, timePs - windowPs);
        Drop(_stops, timePs - windowPs);
        if (isStop)
        {
            foreach (var start in _starts) differences.Add(timePs - start);
            _stops.Enqueue(timePs);
        }
        if (isStart)
        {
            foreach (var stop in _stops)
                if (stop != timePs) differences.Add(stop - timePs);
            _starts.Enqueue(timePs);
        }
    }

    private static void Drop(Queue<long> queue, long oldest)
    {
        while (queue.Count > 0 && queue.Peek() <= oldest) queue.Dequeue();
    }

    public override void Reset()
    {
        _starts.Clear();
        _stops.Clear();
    }
}

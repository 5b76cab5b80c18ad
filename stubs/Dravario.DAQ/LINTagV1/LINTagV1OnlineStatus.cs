// Stand-in for the maker's rate history: one ring buffer a channel of the last 1500 reported rates
// in counts per second (60 s at the device's 25 states a second; the device reports events per ms).
using Dravario.Proto.DAQ.LINTagV1;

namespace Dravario.DAQ.LINTagV1;

public class LINTagV1OnlineStatus
{
    public const int Samples = 1500;

    public RingBuffer[] RingBuffer { get; } = Enumerable.Range(0, 8).Select(_ => new RingBuffer(Samples)).ToArray();

    public void PushStatus(object? sender, State state)
    {
        for (uint ch = 0; ch < RingBuffer.Length; ch++)
            RingBuffer[ch].Push(1000 * (state.Telemetry?.Cps.GetValueOrDefault(ch) ?? 0));
    }

    public void ClearBuffers()
    {
        foreach (var buffer in RingBuffer) buffer.Clear();
    }
}

/// <summary>A fixed number of samples, zero until pushed; the newest last.</summary>
public class RingBuffer(int length)
{
    private readonly double[] _data = new double[length];
    private int _next;

    public int Length => _data.Length;

    public void Push(double value)
    {
        lock (_data)
        {
            _data[_next] = value;
            _next = (_next + 1) % _data.Length;
        }
    }

    public double[] RetrieveData()
    {
        lock (_data)
            return _data[_next..].Concat(_data[.._next]).ToArray();
    }

    public void Clear()
    {
        lock (_data) Array.Clear(_data);
    }
}

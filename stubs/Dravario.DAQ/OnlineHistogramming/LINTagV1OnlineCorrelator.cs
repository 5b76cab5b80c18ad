// Stand-in for the maker's online histogramming: while online, takes the client's tag packs through
// a bounded decode queue and a bounded correlation queue (each on its own worker thread; a full
// queue drops the pack, counts it and sets the overflow flag) and histograms stop (+ stop offset)
// minus start over [-length, +length), all of it or, with a rolling window, only its last slices.
using System.Collections.Concurrent;
using System.Diagnostics;
using Dravario.Base.Correlator;
using Dravario.DAQ.LINTagV1;

namespace Dravario.DAQ.OnlineHistogramming;

public class Histogram1D(int bins)
{
    public uint[] Value { get; } = new uint[bins];
}

public class LINTagV1OnlineCorrelator
{
    public static readonly uint[] BinSizes = [1, 5, 10, 25, 50, 100];
    private const int QueueCapacity = 256;

    private readonly object _lock = new();
    private readonly BlockingCollection<DataPack> _raw = new(QueueCapacity);
    private readonly BlockingCollection<long[]> _units = new(QueueCapacity);
    private readonly Stopwatch _uptime = Stopwatch.StartNew();
    private readonly Stopwatch _sinceCommit = new();
    private readonly Queue<uint[]> _slices = new();
    private readonly List<long> _differences = [];
    private readonly PriorityQueue<(long time, bool start, bool stop), long> _pending = new();
    private MergeCorrelator _merge = new StartStopMergeCorrelator();
    private uint[] _slice = [];
    private long _rawDrops, _unitDrops, _decodedTags, _correlationTags, _correlatedUnits, _committedSlices;
    private long _decoderWaitMs, _correlatorWaitMs, _lastCommitMs;

    public LINTagV1OnlineCorrelator(IClient client)
    {
        client.DataReceived += (_, pack) => Enqueue(pack);
        Rebuild();
        new Thread(DecodeLoop) { IsBackground = true, Name = "correlator decode" }.Start();
        new Thread(CorrelateLoop) { IsBackground = true, Name = "correlator" }.Start();
    }

    public Histogram1D Histogram1D { get; private set; } = null!;

    /// <summary>Bin centres in ns.</summary>
    public double[] XAxis { get; private set; } = [];

    public uint BinSize { get; private set; } = 10;
    public int BinSizeIndex => Array.IndexOf(BinSizes, BinSize);
    public uint HistogramLength { get; private set; } = 10_000;
    public int StartChannel { get; private set; }
    public int StopChannel { get; private set; } = 1;
    public Type CorrelatorType { get; private set; } = typeof(StartStopMergeCorrelator);
    public bool IsOnline { get; private set; }
    public bool IsOverflow { get; private set; }
    public uint WindowMs { get; private set; }
    public uint MinCommitMs { get; private set; } = 10;
    public uint RingDepth { get; private set; } = 25;
    public int DecoderQueueCount => _raw.Count;
    public int CorrelatorQueueCount => _units.Count;

    private int _stopOffsetPs;
    public int StopOffsetPs
    {
        get => _stopOffsetPs;
        set { if (_stopOffsetPs != value) { _stopOffsetPs = value; Rebuild(); } }
    }

    public void SetBinsize(uint binSizePs)
    {
        if (BinSize == binSizePs || !BinSizes.Contains(binSizePs)) return;
        BinSize = binSizePs;
        Rebuild();
    }

    public void SetHistogramLengthPs(uint lengthPs)
    {
        if (HistogramLength == lengthPs) return;
        HistogramLength = lengthPs;
        Rebuild();
    }

    /// <summary>Channels 0..15; bit 3 selects the falling edge.</summary>
    public void SetChannelParameters(int startChannel, int stopChannel)
    {
        if (StartChannel == startChannel && StopChannel == stopChannel) return;
        StartChannel = startChannel & 15;
        StopChannel = stopChannel & 15;
        Rebuild();
    }

    public void SetCorrelatorType(Type correlatorType)
    {
        if (CorrelatorType == correlatorType) return;
        CorrelatorType = correlatorType;
        Rebuild();
    }

    public void SetIsOnline(bool online)
    {
        if (IsOnline == online) return;
        IsOnline = online;
        if (online) return;
        // Offline keeps the histogram; the pairing starts afresh when it comes back.
        lock (_lock)
        {
            _pending.Clear();
            _merge.Reset();
        }
    }

    /// <summary>windowMs 0 keeps every count; else the histogram holds the last ringDepth slices of windowMs / ringDepth (at least minCommitMs).</summary>
    public void ConfigureRolling(uint windowMs, uint minCommitMs, uint ringDepth)
    {
        if (WindowMs == windowMs && MinCommitMs == minCommitMs && RingDepth == ringDepth) return;
        WindowMs = windowMs;
        MinCommitMs = minCommitMs;
        RingDepth = Math.Max(1, ringDepth);
        Clear();
    }

    private uint SliceMs => Math.Max(MinCommitMs, WindowMs / RingDepth);

    public void Clear()
    {
        lock (_lock)
        {
            Array.Clear(Histogram1D.Value);
            Array.Clear(_slice);
            _slices.Clear();
            _sinceCommit.Restart();
            IsOverflow = false;
        }
    }

    /// <summary>A new empty histogram for the current settings, and the pairing started afresh.</summary>
    private void Rebuild()
    {
        lock (_lock)
        {
            var bins = (int)(2 * HistogramLength / BinSize);
            Histogram1D = new Histogram1D(bins);
            XAxis = Enumerable.Range(0, bins).Select(k => ((k + 0.5) * BinSize - HistogramLength) / 1000.0).ToArray();
            _slice = new uint[bins];
            _slices.Clear();
            _merge = CorrelatorType == typeof(MultiStartMultiStopMergeCorrelator)
                ? new MultiStartMultiStopMergeCorrelator()
                : new StartStopMergeCorrelator();
            _pending.Clear();
            _sinceCommit.Restart();
        }
    }

    private void Enqueue(DataPack pack)
    {
        if (!IsOnline) return;
        if (_raw.TryAdd(pack)) return;
        Interlocked.Increment(ref _rawDrops);
        IsOverflow = true;
    }

    /// <summary>Keeps the start and stop tags of a pack as (time << 2 | stop << 1 | start).</summary>
    private void DecodeLoop()
    {
        var wait = new Stopwatch();
        while (true)
        {
            wait.Restart();
            var pack = _raw.Take();
            Interlocked.Add(ref _decoderWaitMs, wait.ElapsedMilliseconds);
            int start = StartChannel, stop = StopChannel;
            var unit = new List<long>();
            long last = 0;
            for (var i = 0; i < pack.Count; i++)
            {
                var tag = pack[i];
                var channel = DataPack.Channel(tag);
                last = (long)DataPack.TimePs(tag);
                if (channel != start && channel != stop) continue;
                unit.Add(last << 2 | (channel == stop ? 2L : 0) | (channel == start ? 1L : 0));
            }
            unit.Add(last << 2); // the pack's last time, marking how far the stream has come
            Interlocked.Add(ref _decodedTags, pack.Count);
            if (!_units.TryAdd(unit.ToArray()))
            {
                Interlocked.Increment(ref _unitDrops);
                IsOverflow = true;
            }
        }
    }

    private void CorrelateLoop()
    {
        var wait = new Stopwatch();
        while (true)
        {
            wait.Restart();
            var unit = _units.Take();
            Interlocked.Add(ref _correlatorWaitMs, wait.ElapsedMilliseconds);
            lock (_lock) Correlate(unit);
        }
    }

    /// <summary>
    /// Shifted stops and starts are merged in time order: an event is taken once no later tag can
    /// come before it (stream time, less the stop offset when that is negative).
    /// </summary>
    private void Correlate(long[] unit)
    {
        long offset = StopOffsetPs, window = HistogramLength, bin = BinSize;
        var histogram = Histogram1D.Value;
        for (var i = 0; i < unit.Length - 1; i++)
        {
            var time = unit[i] >> 2;
            bool stop = (unit[i] & 2) != 0, start = (unit[i] & 1) != 0;
            if (start) _pending.Enqueue((time, true, false), time);
            if (stop) _pending.Enqueue((time + offset, false, true), time + offset);
        }
        var watermark = (unit[^1] >> 2) + Math.Min(0, offset);

        _differences.Clear();
        while (_pending.TryPeek(out var e, out var t) && t <= watermark)
        {
            _pending.Dequeue();
            _merge.Process(t, e.start, e.stop, window, _differences);
        }
        foreach (var d in _differences)
        {
            var k = (int)((d + window) / bin);
            if (d + window < 0 || k >= histogram.Length) continue;
            histogram[k]++;
            _slice[k]++;
        }
        _correlationTags += unit.Length - 1;
        _correlatedUnits++;

        if (WindowMs == 0 || _sinceCommit.ElapsedMilliseconds < SliceMs) return;
        // Rolling: the slice joins the ring, and the oldest slice past the ring's depth leaves the histogram.
        _sinceCommit.Restart();
        var commit = Stopwatch.StartNew();
        _slices.Enqueue(_slice);
        _slice = new uint[histogram.Length];
        while (_slices.Count > RingDepth)
        {
            var old = _slices.Dequeue();
            for (var k = 0; k < histogram.Length; k++) histogram[k] -= old[k];
        }
        _committedSlices++;
        _lastCommitMs = commit.ElapsedMilliseconds;
    }

    public OnlineCorrelatorStatus Status
    {
        get
        {
            var s = Math.Max(1e-3, _uptime.Elapsed.TotalSeconds);
            return new OnlineCorrelatorStatus
            {
                RawQueueCount = _raw.Count,
                UnitQueueCount = _units.Count,
                RawDrops = _rawDrops,
                UnitDrops = _unitDrops,
                IsOverflow = IsOverflow,
                DecodedTagsTotal = _decodedTags,
                DecodedMTagsPerSecondAvg = _decodedTags / s / 1e6,
                CorrelationUnitsPerSecondAvg = _correlatedUnits / s,
                CorrelationTagsTotal = _correlationTags,
                CorrelationMTagsPerSecondAvg = _correlationTags / s / 1e6,
                CorrelatedUnitsTotal = _correlatedUnits,
                CommittedSlicesPerSecondAvg = _committedSlices / s,
                DecoderWaitMsTotal = _decoderWaitMs,
                CorrelatorWaitMsTotal = _correlatorWaitMs,
                WindowMs = WindowMs,
                MinCommitMs = MinCommitMs,
                RingDepth = RingDepth,
                ActiveSlices = _slices.Count,
                LastCommitMs = _lastCommitMs,
            };
        }
    }
}

/// <summary>The numbers of the statistics window.</summary>
public record OnlineCorrelatorStatus
{
    public long RawQueueCount { get; init; }
    public long UnitQueueCount { get; init; }
    public long RawDrops { get; init; }
    public long UnitDrops { get; init; }
    public bool IsOverflow { get; init; }
    public long DecodedTagsTotal { get; init; }
    public double DecodedMTagsPerSecondAvg { get; init; }
    public double CorrelationUnitsPerSecondAvg { get; init; }
    public long CorrelationTagsTotal { get; init; }
    public double CorrelationMTagsPerSecondAvg { get; init; }
    public long CorrelatedUnitsTotal { get; init; }
    public double CommittedSlicesPerSecondAvg { get; init; }
    public long DecoderWaitMsTotal { get; init; }
    public long CorrelatorWaitMsTotal { get; init; }
    public uint WindowMs { get; init; }
    public uint MinCommitMs { get; init; }
    public uint RingDepth { get; init; }
    public int ActiveSlices { get; init; }
    public long LastCommitMs { get; init; }
}

// Stand-in for the LINTag device (a plain simulation, not the device): makes photon pairs on
// channels 0 and 1 (the stop PairDelayPs after the start, with PairJitterPs of Gaussian jitter),
// background on channels 2..7, applies divider, offset and edge suppression to the tags it makes,
// counts the rates from them and reports its state 25 times a second.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Threading.Channels;
using Dravario.DAQ.LINTagV1;
using Dravario.Proto.DAQ.LINTagV1;
using Google.Protobuf;

namespace LINTagDevice;

public class SimulatedDevice
{
    public const ulong PairDelayPs = 5000;
    public const double PairJitterPs = 30;
    public const double PairRate = 20_000;       // pairs per second
    public const double BackgroundRate = 1_000;  // events per second on each of channels 2..7
    public const ulong PulseWidthPs = 2000;      // falling edge after the rising one

    private readonly object _lock = new();
    private readonly Settings _settings = new() { Gate = new Gate { EpochsBefore = 2, EpochsAfter = 2 } };
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Random _random = new(1);
    private readonly long[] _events = new long[8];
    private readonly uint[] _dividerCount = new uint[8];
    private readonly List<Channel<State>> _stateSubscribers = [];
    private readonly List<Channel<TagPack>> _tagSubscribers = [];
    private ulong _generatedPs;
    private double _lastStateMs;

    public SimulatedDevice()
    {
        for (uint ch = 0; ch < 8; ch++)
        {
            _settings.ThresholdV[ch] = -0.5f;
            _settings.Offset[ch] = 0;
            _settings.DeadTimePs[ch] = 0;
            _settings.ProlongedDeadTime[ch] = false;
            _settings.Divider[ch] = 1;
            _settings.NimNttl[ch] = true;
            _settings.Supress[ch] = false;
            _settings.Supress[ch + 8] = false;
            _settings.StaticCalibration[ch] = false;
        }
        _settings.ClockConfig = ClockConfig.Device;
    }

    public void Start(CancellationToken token)
    {
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(10, token);
                GenerateTags();
            }
        }, token);
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(40, token);
                Broadcast(_stateSubscribers, MakeState());
            }
        }, token);
    }

    /// <summary>False: a firmware without the reference gate, which reports none and takes none.</summary>
    public bool HasGate { get; set; } = true;

    /// <summary>How many updates came in.</summary>
    public long UpdateCount { get; private set; }

    /// <summary>Map entries by key, the gate replaced when given, the clock only when given.</summary>
    public void Update(Settings update)
    {
        lock (_lock)
        {
            UpdateCount++;
            foreach (var (k, v) in update.ThresholdV) _settings.ThresholdV[k] = v;
            foreach (var (k, v) in update.Offset) _settings.Offset[k] = v;
            foreach (var (k, v) in update.DeadTimePs) _settings.DeadTimePs[k] = v;
            foreach (var (k, v) in update.ProlongedDeadTime) _settings.ProlongedDeadTime[k] = v;
            foreach (var (k, v) in update.Divider) _settings.Divider[k] = v;
            foreach (var (k, v) in update.NimNttl) _settings.NimNttl[k] = v;
            foreach (var (k, v) in update.Supress) _settings.Supress[k] = v;
            foreach (var (k, v) in update.StaticCalibration) _settings.StaticCalibration[k] = v;
            if (update.Gate != null && HasGate) _settings.Gate = update.Gate.Clone();
            if (update.HasClockConfig) _settings.ClockConfig = update.ClockConfig;
        }
    }

    public ChannelReader<State> SubscribeStates(CancellationToken token) => Subscribe(_stateSubscribers, token);

    public ChannelReader<TagPack> SubscribeTags(CancellationToken token) => Subscribe(_tagSubscribers, token);

    private static ChannelReader<T> Subscribe<T>(List<Channel<T>> subscribers, CancellationToken token)
    {
        var channel = Channel.CreateBounded<T>(new BoundedChannelOptions(100) { FullMode = BoundedChannelFullMode.DropOldest });
        lock (subscribers) subscribers.Add(channel);
        token.Register(() => { lock (subscribers) subscribers.Remove(channel); });
        return channel.Reader;
    }

    private static void Broadcast<T>(List<Channel<T>> subscribers, T item)
    {
        lock (subscribers)
            foreach (var s in subscribers) s.Writer.TryWrite(item);
    }

    private State MakeState()
    {
        lock (_lock)
        {
            var nowMs = _clock.Elapsed.TotalMilliseconds;
            var telemetry = new Telemetry
            {
                Uptime = nowMs / 1000,
                FpgaTemperature = 45 + Math.Sin(nowMs / 60_000),
                ClockFrequency = 250,
                ClockConfig = _settings.ClockConfig,
            };
            for (uint ch = 0; ch < 8; ch++)
            {
                telemetry.Cps[ch] = _events[ch] / Math.Max(1, nowMs - _lastStateMs);
                _events[ch] = 0;
            }
            _lastStateMs = nowMs;
            var state = new State
            {
                Profile = new Profile { SerialNumber = "LT1-STANDIN-0001" },
                Telemetry = telemetry,
                Settings = _settings.Clone(),
            };
            if (!HasGate) state.Settings.Gate = null;
            return state;
        }
    }

    private double Gaussian() =>
        Math.Sqrt(-2 * Math.Log(1 - _random.NextDouble())) * Math.Cos(2 * Math.PI * _random.NextDouble());

    private void GenerateTags()
    {
        var tags = new List<ulong>();
        lock (_lock)
        {
            var until = (ulong)_clock.Elapsed.Ticks * 100_000; // ps
            var span = until - _generatedPs;
            var pairs = (int)(PairRate * span * 1e-12 + _random.NextDouble());
            for (var i = 0; i < pairs; i++)
            {
                var t = _generatedPs + (ulong)(_random.NextDouble() * span);
                Emit(tags, 0, t);
                Emit(tags, 1, t + (ulong)Math.Max(0, PairDelayPs + PairJitterPs * Gaussian()));
            }
            for (var ch = 2; ch < 8; ch++)
            {
                var n = (int)(BackgroundRate * span * 1e-12 + _random.NextDouble());
                for (var i = 0; i < n; i++)
                    Emit(tags, ch, _generatedPs + (ulong)(_random.NextDouble() * span));
            }
            _generatedPs = until;
        }
        if (tags.Count == 0) return;
        tags.Sort();
        var bytes = new byte[tags.Count * 8];
        for (var i = 0; i < tags.Count; i++)
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(i * 8), tags[i]);
        Broadcast(_tagSubscribers, new TagPack { Tags = ByteString.CopyFrom(bytes) });
    }

    /// <summary>One input event: divider, offset, then the rising and falling edges not suppressed.</summary>
    private void Emit(List<ulong> tags, int ch, ulong timePs)
    {
        var divider = Math.Max(1, _settings.Divider.GetValueOrDefault((uint)ch));
        if (_dividerCount[ch]++ % divider != 0) return;
        _events[ch]++;
        var t = (ulong)Math.Max(0, (long)timePs + (long)_settings.Offset.GetValueOrDefault((uint)ch));
        if (!_settings.Supress.GetValueOrDefault((uint)ch)) tags.Add(DataPack.MakeTag(t, ch));
        if (!_settings.Supress.GetValueOrDefault((uint)ch + 8)) tags.Add(DataPack.MakeTag(t + PulseWidthPs, ch + 8));
    }
}

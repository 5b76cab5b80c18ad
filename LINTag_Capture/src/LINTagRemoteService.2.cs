/*
 * Exposes the capture application over gRPC so a remote client can read and change the LINTag
 * device, recorder and online correlator, fetch the correlation histogram and fetch per-channel
 * count-rate history. Each RPC is marshalled onto the Avalonia UI thread, so view-model and
 * correlator state is read and written there. Sync builds a full status snapshot first, then
 * validates the request and only after that applies it. Because of that order, the returned status
 * shows the state from before this request's changes. A validation failure surfaces as an
 * RpcException and applies nothing.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Grpc.Core;
using LINTag_Capture.ViewModels;
using Dravario.DAQ.LINTagV1;
using Dravario.DAQ.OnlineHistogramming;
using Dravario.Proto.DAQ.LINTagV1;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LINTag_Capture;

// Remote-control gRPC service, implementing LINTagRemote.
// Every call is dispatched to the UI thread and completes there.
public class LINTagRemoteService : LINTagRemote.LINTagRemoteBase
{
    /// <summary>
    /// Resolved from the CommunityToolkit IoC container when the service is constructed;
    /// GetRequiredService throws if a type is not registered, so the container must be configured
    /// before the gRPC host creates this service.
    /// </summary>
    private readonly App _app = Ioc.Default.GetRequiredService<App>();
    private readonly IClient _client = Ioc.Default.GetRequiredService<IClient>();
    private readonly LINtagDotPhotonsrecorderViewModel _recorder =
        Ioc.Default.GetRequiredService<LINtagDotPhotonsrecorderViewModel>();
    private readonly LINTagV1OnlineCorrelator _correlator =
        Ioc.Default.GetRequiredService<LINTagV1OnlineCorrelator>();

    /// <summary>
    /// Spacing between count-rate samples, used both as the reported sample interval and to build
    /// the relative time axis in GetCountsImpl.
    /// </summary>
    private const double CpsIntervalS = 0.04;

    /// <summary>Synchronize: apply the provided values to the LINTag device and return its full status.</summary>
    public override async Task<LINTagRemoteSettings> Sync(LINTagRemoteSettings request, ServerCallContext context)
        => await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => SyncImpl(request));

    /// <summary>Fetch the current correlation histogram</summary>
    public override async Task<LINTagHistogramResponse> GetHistogram(LINTagHistogramRequest request, ServerCallContext context)
        => await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => GetHistogramImpl(request));

    /// <summary>Fetch the current event rates per device channel</summary>
    public override async Task<LINTagCountsResponse> GetCounts(LINTagCountsRequest request, ServerCallContext context)
        => await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => GetCountsImpl(request));

    /// <summary>
    /// Both helpers return rather than throw, so callers write throw Invalid(...) or use them in a
    /// throw expression; the status code tells the client whether the argument or the application
    /// state was at fault.
    /// </summary>
    private static RpcException Invalid(string message) => new(new Status(StatusCode.InvalidArgument, message));
    private static RpcException Precondition(string message) => new(new Status(StatusCode.FailedPrecondition, message));

    // UI thread: snapshot the very histogram the UI shows.
    private LINTagHistogramResponse GetHistogramImpl(LINTagHistogramRequest request)
    {
        var response = new LINTagHistogramResponse
        {
            BinSizePs = _correlator.BinSize,
            WindowPs = _correlator.HistogramLength
        };
        // Copied into the repeated fields, so the response keeps its values even if the correlator
        // is cleared just below.
        response.Bins.AddRange(_correlator.Histogram1D.Value);
        response.TimeBinsNs.AddRange(_correlator.XAxis);

        // Clearing happens after the copy and within the same UI-thread call, so no counts are
        // lost between the snapshot and the reset.
        if (request.ClearAfter)
            _correlator.Clear();

        return response;
    }

    // UI thread: snapshot the recent-history CPS ring per channel.
    private LINTagCountsResponse GetCountsImpl(LINTagCountsRequest request)
    {
        // MainViewModel is null until the main window exists; the client then gets
        // FailedPrecondition instead of a null dereference.
        var vm = _app.MainViewModel ?? throw Precondition("main window is not up yet");
        var status = vm.OnlineStatus;

        var response = new LINTagCountsResponse { SampleIntervalS = CpsIntervalS };
        // The length of channel 0's ring sets the time axis for all channels.
        int samples = status.RingBuffer[0].Length;
        // Newest sample sits at t = 0 and older ones are negative: with 5 samples, i = 0..4 gives
        // -0.16, -0.12, -0.08, -0.04 and 0 s.
        for (int i = 0; i < samples; i++)
            response.TimeS.Add((i - samples + 1) * CpsIntervalS);

        for (uint ch = 0; ch < 8u; ch++)
        {
            var channel = new LINTagChannelCounts();
            // Rates are rounded and clamped at zero before the uint cast, so 12.6 becomes 13 and
            // -0.3 becomes 0 rather than wrapping around.
            foreach (var cps in status.RingBuffer[(int)ch].RetrieveData())
                channel.Cps.Add((uint)Math.Max(0.0, Math.Round(cps)));
            response.ChannelCps[ch] = channel;
        }

        // As with the histogram, the ring is cleared only after its data has been copied out.
        if (request.ClearAfter)
            vm.ClearCpsCommand();

        return response;
    }

    // UI thread: snapshot the current device/recorder/correlator status.
    private LINTagRemoteSettings SyncImpl(LINTagRemoteSettings request)
    {
        var vm = _app.MainViewModel ?? throw Precondition("main window is not up yet");
        var lastState = vm.LastDeviceState;

        // Missing sub-messages are replaced by empty defaults, so every status field below reads
        // as zero or false instead of throwing.
        var profile = lastState.Profile ?? new Profile();
        var telemetry = lastState.Telemetry ?? new Telemetry();
        var settings = lastState.Settings ?? new Settings();

        // Status is collected before Validate and Apply run, so it reflects the device and view
        // models as they were when the call arrived.
        var response = new LINTagRemoteSettings
        {
            DeviceUrl = vm.DeviceUri,
            ClockSource = telemetry.ClockConfig switch
            {
                ClockConfig.Device => LINTagRemoteSettings.Types.ClockSource.Internal,
                ClockConfig.External => LINTagRemoteSettings.Types.ClockSource.External,
                ClockConfig.Gpsdo => LINTagRemoteSettings.Types.ClockSource.Gps,
                _ => LINTagRemoteSettings.Types.ClockSource.Unspecified
            },
            DeviceConnected = vm.DeviceState == Dravario.DAQ.Enums.TdcDeviceState.STATE_CONNECTED,
            DeviceSn = profile.SerialNumber,
            DeviceUptime = TimeSpan.FromSeconds(telemetry.Uptime).ToString("g"),
            FpgaTemperature = (float)telemetry.FpgaTemperature,
            ClockFrequencyMhz = (float)telemetry.ClockFrequency,

            FilePath = _recorder.FilePath,
            FileNumber = _recorder.FileNumber ?? 0,
            IsRecording = _recorder.IsRecording,
            RecordChunkSeconds = _recorder.ChunkTime,
            RecordContinuous = _recorder.ChunkRecord,
            RecoverAfterConnectionLoss = _recorder.RecoverAfterConnectionLoss,
            FilePhotonCount = _recorder.FilePhotonCount ?? 0,
            AcquisitionSeconds = _recorder.FileRecordingStarted is DateTime started
                ? (DateTime.Now - started).TotalSeconds : 0.0,
            RecorderOverflow = _recorder.IsOverflow,
            RecorderQueue = _recorder.QueuedPackCount,

            IsCorrelating = _correlator.IsOnline,
            // StartChannel/StopChannel 0..15: bits 0..2 channel, bit 3 falling edge.
            StartChannel = (uint)(_correlator.StartChannel & 7),
            StartFalling = _correlator.StartChannel > 7,
            StopChannel = (uint)(_correlator.StopChannel & 7),
            StopFalling = _correlator.StopChannel > 7,
            StopOffsetPs = _correlator.StopOffsetPs,
            WindowPs = _correlator.HistogramLength,
            BinSizePs = _correlator.BinSize,
            CorrelatorType = _correlator.CorrelatorType == typeof(Dravario.Base.Correlator.MultiStartMultiStopMergeCorrelator)
                ? LINTagRemoteSettings.Types.CorrelatorType.Multistart
                : LINTagRemoteSettings.Types.CorrelatorType.Singlestart,
            RollingWindowMs = _correlator.WindowMs,
            CorrelatorOverflow = _correlator.IsOverflow,
            DecoderQueue = _correlator.DecoderQueueCount,
            CorrelatorQueue = _correlator.CorrelatorQueueCount,

            GateAvailable = settings.Gate != null,
            GateEnable = settings.Gate?.Enable ?? false,
            GateEpochsBefore = settings.Gate?.EpochsBefore ?? 0,
            GateEpochsAfter = settings.Gate?.EpochsAfter ?? 0
        };

        // Telemetry CPS are events per ms.
        foreach (var (ch, cps) in telemetry.Cps)
            response.ChannelCps[ch] = (uint)(cps * 1000.0);

        // Entries are filled for channels 0..7 whether or not the device map holds them; MapGet
        // turns absent keys into zero or false.
        for (uint ch = 0; ch < 8u; ch++)
        {
            // Offset is stored 1000 times finer than nanoseconds and divided here (1500 becomes
            // 1.5 ns), mirroring the multiplication in Apply. Supress holds rising edges at keys
            // 0..7 and falling edges at 8..15, and is inverted into enable flags. Gate reference
            // is true only when both edge bits of the channel are set in the mask.
            response.ChannelSettings[ch] = new LINTagChannelSettings
            {
                Threshold = MapGet(settings.ThresholdV, ch),
                OffsetNs = MapGet(settings.Offset, ch) / 1000f,
                DeadTimePs = MapGet(settings.DeadTimePs, ch),
                ProlongedDeadTime = MapGet(settings.ProlongedDeadTime, ch),
                Divider = MapGet(settings.Divider, ch),
                Temrinate50Ohm = MapGet(settings.NimNttl, ch),
                RisingEdge = !MapGet(settings.Supress, ch),
                FallingEdge = !MapGet(settings.Supress, ch + 8u),
                StaticCalibration = MapGet(settings.StaticCalibration, ch),
                GateReference = settings.Gate != null
                    && (settings.Gate.Mask & GateBits(ch)) == GateBits(ch)
            };
        }

        // Validate runs before Apply, so a rejected request throws before any setting is changed.
        Validate(request, settings.Gate);
        Apply(request, vm, settings.Gate);

        return response;
    }

    /// <summary>
    /// Mask bits for both edges of a channel: channel 2 gives bits 2 and 10, which is 0x404.
    /// </summary>
    private static uint GateBits(uint ch) => (1u << (int)ch) | (1u << (int)(ch + 8u));

    // True when the request touches anything inside the Gate sub-message.
    private static bool TouchesGate(LINTagRemoteSettings request)
        => request.HasGateEnable
        || request.HasGateEpochsBefore
        || request.HasGateEpochsAfter
        || request.ChannelSettings.Values.Any(chs => chs.HasGateReference);

    // Argument range checks for remote requests.
    private void Validate(LINTagRemoteSettings request, Gate gate)
    {
        foreach (var (ch, chs) in request.ChannelSettings)
        {
            // Channel keys above 7 are rejected here, which also keeps GateBits shifts in Apply
            // within 16 bits.
            if (ch > 7u)
                throw Invalid($"channel_settings: channel {ch}, valid are 0..7");
            // Bounds are inclusive: -2 and 2.5 V are accepted.
            if (chs.HasThreshold && (chs.Threshold < -2f || chs.Threshold > 2.5))
                throw Invalid($"channel {ch} threshold: -2..2.5 V");
            if (chs.HasOffsetNs && (chs.OffsetNs < -100f || chs.OffsetNs > 100f))
                throw Invalid($"channel {ch} offset_ns: -100..100 ns");
            // DeadTimePs is unsigned, so only the upper bound needs checking.
            if (chs.HasDeadTimePs && chs.DeadTimePs > 100000u)
                throw Invalid($"channel {ch} dead_time_ps: 0..100000 ps");
            if (chs.HasDivider && (chs.Divider < 1u || chs.Divider > 32u))
                throw Invalid($"channel {ch} divider: 1..32");
        }

        if (request.HasClockSource && request.ClockSource == LINTagRemoteSettings.Types.ClockSource.Unspecified)
            throw Invalid("clock_source: unspecified");
        if (request.HasStartChannel && request.StartChannel > 7u)
            throw Invalid("start_channel: 0..7");
        if (request.HasStopChannel && request.StopChannel > 7u)
            throw Invalid("stop_channel: 0..7");
        if (request.HasWindowPs && (request.WindowPs < 3000u || request.WindowPs > 1000000u))
            throw Invalid("window_ps: 3000..1000000");

        // Bin size and rolling window must be exact members of the tables at the end of the class,
        // because Apply passes their array index on.
        if (request.HasBinSizePs && !BinSizesPs.Contains(request.BinSizePs))
            throw Invalid("bin_size_ps: one of " + string.Join(", ", BinSizesPs));
        if (request.HasCorrelatorType && request.CorrelatorType == LINTagRemoteSettings.Types.CorrelatorType.Unspecified)
            throw Invalid("correlator_type: unspecified");
        if (request.HasRollingWindowMs && !RollingWindowsMs.Contains(request.RollingWindowMs))
            throw Invalid("rolling_window_ms: one of " + string.Join(", ", RollingWindowsMs));

        // Gate checks run only when the request touches a gate field, so firmware without a gate
        // still accepts other requests.
        if (TouchesGate(request))
        {
            if (gate == null) throw Precondition("reference gate: this firmware has none (gate_available is false)");
            if (request.HasGateEpochsBefore && request.GateEpochsBefore > 16u)
                throw Invalid("gate_epochs_before: 0..16 epochs of 32 ns");
            if (request.HasGateEpochsAfter && request.GateEpochsAfter > 16u)
                throw Invalid("gate_epochs_after: 0..16 epochs of 32 ns");
        }

        // Zero and 86400 are both accepted.
        if (request.HasRecordChunkSeconds && (request.RecordChunkSeconds < 0 || request.RecordChunkSeconds > 86400))
            throw Invalid("record_chunk_seconds: 0..86400");
        if (request.HasFileNumber && request.FileNumber < 0)
            throw Invalid("file_number: must be non-negative");

        // A request that sets is_recording=false may still change recorder settings, because Apply
        // stops the recording before it writes them.
        bool recorderConfig = request.HasFilePath || request.HasFileNumber
                              || request.HasRecordChunkSeconds || request.HasRecordContinuous;
        bool stopping = request.HasIsRecording && !request.IsRecording;
        if (_recorder.IsRecording && recorderConfig && !stopping)
            throw Precondition("recording runs; stop it (is_recording=false) to change recorder settings");
    }

    // Apply the request on the UI thread, after validation: hardware settings
    // go to the device via the control client; the rest goes through the view
    // models.
    private void Apply(LINTagRemoteSettings request, MainViewModel vm, Gate gate)
    {
        // Only a different URI is written back, so resending the current URL does not touch the
        // view model.
        if (request.HasDeviceUrl && request.DeviceUrl != vm.DeviceUri)
            vm.DeviceUri = request.DeviceUrl;

        // Per-channel hardware settings: merged into one Settings update.
        var update = new Settings();
        // Any channel entry present, even one with no fields set, marks the update as changed.
        bool changed = false;
        for (uint ch = 0; ch < 8u; ++ch)
        {
            if (!request.ChannelSettings.TryGetValue(ch, out var chs))
                continue;
            changed = true;

            if (chs.HasThreshold) update.ThresholdV[ch] = chs.Threshold;
            // Converts nanoseconds back to the device unit: 1.5 ns becomes 1500.
            if (chs.HasOffsetNs) update.Offset[ch] = chs.OffsetNs * 1000f;
            if (chs.HasDeadTimePs) update.DeadTimePs[ch] = chs.DeadTimePs;
            if (chs.HasProlongedDeadTime) update.ProlongedDeadTime[ch] = chs.ProlongedDeadTime;
            if (chs.HasDivider) update.Divider[ch] = chs.Divider;
            if (chs.HasTemrinate50Ohm) update.NimNttl[ch] = chs.Temrinate50Ohm;
            // Supress keys 0..7 are rising edges and 8..15 falling edges, inverted from the enable
            // flags.
            if (chs.HasRisingEdge) update.Supress[ch] = !chs.RisingEdge;
            if (chs.HasFallingEdge) update.Supress[ch + 8u] = !chs.FallingEdge;
            if (chs.HasStaticCalibration)
            {
                // One bit per channel for both edges.
                update.StaticCalibration[ch] = chs.StaticCalibration;
                // Both edge keys are written, while SyncImpl reads back only the rising-edge key.
                update.StaticCalibration[ch + 8u] = chs.StaticCalibration;
            }
        }

        if (TouchesGate(request) && gate != null)
        {
            changed = true;
            // Edits a clone of the current gate, so gate fields the request leaves out keep their
            // device values.
            var newGate = gate.Clone();
            if (request.HasGateEnable) newGate.Enable = request.GateEnable;
            if (request.HasGateEpochsBefore) newGate.EpochsBefore = request.GateEpochsBefore;
            if (request.HasGateEpochsAfter) newGate.EpochsAfter = request.GateEpochsAfter;
            foreach (var (ch, chs) in request.ChannelSettings)
            {
                if (!chs.HasGateReference) continue;
                // Sets or clears both edge bits of the channel: starting from mask 0x404,
                // reference true on channel 0 gives 0x505, then reference false on channel 2 gives
                // 0x101.
                newGate.Mask = chs.GateReference
                    ? newGate.Mask | GateBits(ch)
                    : newGate.Mask & ~GateBits(ch);
            }
            update.Gate = newGate;
        }
        if (request.HasClockSource)
        {
            changed = true;
            // Unspecified is rejected by Validate, so the default branch here maps only Internal
            // to Device.
            update.ClockConfig = request.ClockSource switch
            {
                LINTagRemoteSettings.Types.ClockSource.External => ClockConfig.External,
                LINTagRemoteSettings.Types.ClockSource.Gps => ClockConfig.Gpsdo,
                _ => ClockConfig.Device
            };
        }
        // All hardware changes go to the control client as one merged Settings message.
        if (changed)
            _client.Update(update);

        // Correlator.
        if (request.HasStartChannel || request.HasStartFalling || request.HasStopChannel || request.HasStopFalling)
        {
            // Fields the request omits keep their current values: if start is 3 and only
            // start_falling=true is sent, the new code is 3 + 8 = 11.
            int start = _correlator.StartChannel;
            int stop = _correlator.StopChannel;
            int startChannel = start & 7;
            bool startFalling = start > 7;
            int stopChannel = stop & 7;
            bool stopFalling = stop > 7;

            if (request.HasStartChannel) startChannel = (int)request.StartChannel;
            if (request.HasStartFalling) startFalling = request.StartFalling;
            if (request.HasStopChannel) stopChannel = (int)request.StopChannel;
            if (request.HasStopFalling) stopFalling = request.StopFalling;

            // Both start and stop are set again even when only one of them was requested.
            vm.SetStartChannel(startChannel + (startFalling ? 8 : 0));
            vm.SetStopChannel(stopChannel + (stopFalling ? 8 : 0));
        }
        if (request.HasStopOffsetPs)
            vm.SetStopOffset($"{request.StopOffsetPs}ps");
        if (request.HasWindowPs)
        {
            // The length is set on the correlator directly and also mirrored into the view model.
            _correlator.SetHistogramLengthPs(request.WindowPs);
            vm.HistogramLengthPs = request.WindowPs;
        }
        if (request.HasBinSizePs)
            vm.SetTimeBinningSelectorIndex(Array.IndexOf(BinSizesPs, request.BinSizePs));
        if (request.HasCorrelatorType)
            vm.SetCorrelatorMode(request.CorrelatorType == LINTagRemoteSettings.Types.CorrelatorType.Multistart
                ? typeof(Dravario.Base.Correlator.MultiStartMultiStopMergeCorrelator)
                : typeof(Dravario.Base.Correlator.StartStopMergeCorrelator));
        if (request.HasRollingWindowMs)
            vm.TemporalAccumulationId = Array.IndexOf(RollingWindowsMs, request.RollingWindowMs);
        if (request.HasIsCorrelating)
            vm.IsCorrelating = request.IsCorrelating;
        if (request.ClearCorrelator)
            vm.ClearCorrCommand();
        if (request.ClearCps)
            vm.ClearCpsCommand();

        // Recorder configuration: only honoured while no recording runs.
        if (request.HasIsRecording && !request.IsRecording)
            _recorder.IsRecording = false;

        if (request.HasFilePath)
        {
            // An empty path selects the "--" placeholder without a file number.
            if (request.FilePath == "")
            {
                // With no path set, the file number is cleared along with it.
                _recorder.FilePath = "--";
                _recorder.FileNumber = null;
            }
            else
            {
                _recorder.FilePath = request.FilePath;
                // A new path resets the numbering to 0; a file_number in the same request then
                // overrides this, because it is applied afterwards.
                _recorder.FileNumber = 0;
            }
        }
        if (request.HasFileNumber)
            _recorder.FileNumber = request.FileNumber;
        if (request.HasRecordChunkSeconds)
            _recorder.ChunkTime = request.RecordChunkSeconds;
        if (request.HasRecordContinuous)
            _recorder.ChunkRecord = request.RecordContinuous;
        if (request.HasRecoverAfterConnectionLoss)
            _recorder.RecoverAfterConnectionLoss = request.RecoverAfterConnectionLoss;

        // Starting comes last so that it picks up the path and chunk settings from this same
        // request.
        if (request.HasIsRecording && request.IsRecording)
        {
            // If this throws, the device, correlator and recorder changes made earlier in this
            // call have already taken effect.
            if (!_recorder.CanStartRecording)
                throw Precondition("cannot start recording: no file path set or device offline");
            _recorder.IsRecording = true;
        }
    }

    /// <summary>
    /// These two tables serve both Validate, for membership checks and error text, and Apply, for
    /// index lookup.
    /// </summary>
    private static readonly uint[] BinSizesPs = { 1, 5, 10, 25, 50, 100 };
    private static readonly uint[] RollingWindowsMs = { 0, 100, 500, 1000, 2000, 5000, 10000, 20000, 30000, 60000 };

    // Map field lookup that yields the default value for absent keys.
    internal static T MapGet<T>(Google.Protobuf.Collections.MapField<uint, T> map, uint key)
        => map.TryGetValue(key, out var value) ? value : default;
}

using Dravario.DAQ.Enums;
using Dravario.Proto.DAQ.LINTagV1;
using Grpc.Core;
using Grpc.Net.Client;
using static Dravario.Proto.DAQ.LINTagV1.LINTagRemoteSettings.Types;

namespace LINTag_Capture.Tests;

public partial class AppTests
{
    /// <summary>
    /// Each call opens a new channel to the remote port that Session wrote into the configuration.
    /// </summary>
    private static LINTagRemote.LINTagRemoteClient Remote()
        => new(GrpcChannel.ForAddress($"http://127.0.0.1:{Session.RemotePort}"));

    [AvaloniaFact]
    public async Task N_SyncReportsTheStatusAndAppliesWhatIsSet()
    {
        // The status fields asserted below need a connected device and a firmware with the gate,
        // so the test waits for both first.
        Session.WaitFor(() => Vm.DeviceState == TdcDeviceState.Connected && Vm.GateAvailable);
        var remote = Remote();
        // A request with nothing set changes nothing and only returns the status.
        var status = await remote.SyncAsync(new LINTagRemoteSettings());
        Assert.True(status.DeviceConnected);
        Assert.Equal("LT1-STANDIN-0001", status.DeviceSn);
        Assert.Equal(Vm.DeviceUri, status.DeviceUrl);
        Assert.InRange(status.ChannelCps[0], 5_000u, 100_000u); // about 20,000 pairs a second
        // This threshold, -0.25 V on channel 2, comes from the configuration Session writes, so it
        // shows that the configured values reached the device.
        Assert.Equal(-0.25f, status.ChannelSettings[2].Threshold);
        Assert.True(status.ChannelSettings[0].RisingEdge);
        Assert.Equal((10_000u, 10u), (status.WindowPs, status.BinSizePs));
        Assert.True(status.IsCorrelating && status.GateAvailable);

        var request = new LINTagRemoteSettings
        {
            ClockSource = ClockSource.Gps,
            StopChannel = 2, StopFalling = true, StopOffsetPs = 1000, WindowPs = 20_000, BinSizePs = 25,
            CorrelatorType = CorrelatorType.Multistart, RollingWindowMs = 500,
            GateEnable = true, GateEpochsAfter = 3,
        };
        // Only channel 6 is listed in the map, so only channel 6's settings are sent.
        request.ChannelSettings[6] = new LINTagChannelSettings
        {
            Threshold = -1, OffsetNs = 2, Divider = 3, RisingEdge = false, StaticCalibration = true, GateReference = true,
        };
        await remote.SyncAsync(request);

        Session.WaitFor(() => Reported.ThresholdV[6] == -1f && Reported.Divider[6] == 3u && Reported.Supress[6]);
        // OffsetNs 2 arrives on the device as 2000, in picoseconds.
        Assert.Equal(2000f, Reported.Offset[6]);
        // Static calibration is set on both 6 and 14 (6 + 8).
        Assert.True(Reported.StaticCalibration[6] && Reported.StaticCalibration[14]);
        Assert.True(Reported.Gate.Enable);
        // Gate reference on channel 6 sets bits 6 and 14 of the gate mask (0x4040), and the test
        // masks out any other bits.
        Assert.Equal((3u, 0x4040u), (Reported.Gate.EpochsAfter, Reported.Gate.Mask & 0x4040u));
        // The GPS clock source appears in the telemetry as ClockConfig.Gpsdo once the device
        // reports it.
        Session.WaitFor(() => Vm.LastDeviceState.Telemetry.ClockConfig == ClockConfig.Gpsdo);
        // What the program then shows.
        Assert.Equal("1 ns", Vm.StopOffsetText);
        // The 1000 ps stop offset is shown as "1 ns" just above.
        Assert.Equal((20_000u, 25u), (Vm.HistogramLengthPs, Vm.TimeBinningPicoseconds));
        Assert.Equal((1, 2), (Vm.CorrelatorTypeIndex, Vm.TemporalAccumulationId));
        // A stop on channel 2's falling edge is numbered 10 (2 + 8) in the view model.
        Assert.Equal(10, Vm.StopChannel);
        Session.WaitFor(() => Vm.Channels[6].Divider == 3 && !Vm.Channels[6].EnableRising);

        // This request restores the defaults that O and P assert later, such as window 10_000 ps,
        // bin 10 ps and the internal clock.
        status = await remote.SyncAsync(new LINTagRemoteSettings
        {
            StopChannel = 1, StopFalling = false, StopOffsetPs = 0, WindowPs = 10_000, BinSizePs = 10,
            CorrelatorType = CorrelatorType.Singlestart, RollingWindowMs = 0, ClockSource = ClockSource.Internal, GateEnable = false,
        });
        // The returned status is the one from before this request was applied: it still shows stop
        // channel 2, falling, 1000 ps, even though the view model already has channel 1.
        Assert.Equal((2u, true, 1000), (status.StopChannel, status.StopFalling, status.StopOffsetPs));
        Assert.Equal((CorrelatorType.Multistart, 500u, ClockSource.Gps), (status.CorrelatorType, status.RollingWindowMs, status.ClockSource));
        Assert.Equal(3u, status.ChannelSettings[6].Divider);
        Assert.Equal(1, Vm.StopChannel);
    }

    [AvaloniaFact]
    public async Task O_SyncRefusesWhatIsOutOfRangeOrNotPossibleNow()
    {
        var remote = Remote();
        // Awaits the response and returns the RpcException's status code. The assertion fails if
        // the call succeeds.
        async Task<StatusCode> Refused(LINTagRemoteSettings request)
            => (await Assert.ThrowsAsync<RpcException>(() => remote.SyncAsync(request).ResponseAsync)).StatusCode;
        // Builds a request that sets only the one given channel.
        LINTagRemoteSettings Channel(uint ch, LINTagChannelSettings settings)
        {
            var request = new LINTagRemoteSettings();
            request.ChannelSettings[ch] = settings;
            return request;
        }

        // Each request sets a single value the program refuses on its own, such as channel index
        // 8, a 2.6 V threshold, a 2_999 ps window or an unspecified enum, so that each refusal is
        // tested apart from the others.
        foreach (var request in new[]
                 {
                     Channel(8, new LINTagChannelSettings { Threshold = 0 }),
                     Channel(1, new LINTagChannelSettings { Threshold = 2.6f }),
                     Channel(1, new LINTagChannelSettings { OffsetNs = -101 }),
                     Channel(1, new LINTagChannelSettings { DeadTimePs = 100_001 }),
                     Channel(1, new LINTagChannelSettings { Divider = 0 }),
                     new LINTagRemoteSettings { ClockSource = ClockSource.Unspecified },
                     new LINTagRemoteSettings { StartChannel = 8 },
                     new LINTagRemoteSettings { WindowPs = 2_999 },
                     new LINTagRemoteSettings { BinSizePs = 7 },
                     new LINTagRemoteSettings { CorrelatorType = CorrelatorType.Unspecified },
                     new LINTagRemoteSettings { RollingWindowMs = 7 },
                     new LINTagRemoteSettings { GateEpochsBefore = 17 },
                     new LINTagRemoteSettings { RecordChunkSeconds = -1 },
                     new LINTagRemoteSettings { FileNumber = -1 },
                 })
            Assert.Equal(StatusCode.InvalidArgument, await Refused(request));
        // The refused requests applied nothing: the histogram length is still the 10_000 ps that N
        // set last.
        Assert.Equal(10_000u, Correlator.HistogramLength);

        // No path: no recording.
        Assert.Equal(StatusCode.FailedPrecondition, await Refused(new LINTagRemoteSettings { FilePath = "", IsRecording = true }));
        // While recording, the recorder's settings stay.
        var path = Path.Combine(Path.GetTempPath(), $"remote-{Guid.NewGuid():N}.photons");
        // Starting needs a path. The first file is numbered 0000.
        await remote.SyncAsync(new LINTagRemoteSettings { FilePath = path, IsRecording = true });
        // While recording, changing the file number is refused.
        Assert.Equal(StatusCode.FailedPrecondition, await Refused(new LINTagRemoteSettings { FileNumber = 5 }));
        // As in N, the reply predates this request, so it still shows the recording and its path.
        var status = await remote.SyncAsync(new LINTagRemoteSettings { IsRecording = false, FilePath = "" });
        Assert.True(status.IsRecording);
        Assert.Equal(path, status.FilePath);
        // The file name is the path without its extension, plus the four-digit number.
        Assert.True(File.Exists(Path.ChangeExtension(path, null) + "_0000.photons"));

        // A firmware without the gate refuses gate changes.
        Device.HasGate = false;
        // The program notices the missing gate only after the device reports it, so the test
        // waits.
        Session.WaitFor(() => !Vm.GateAvailable);
        Assert.Equal(StatusCode.FailedPrecondition, await Refused(new LINTagRemoteSettings { GateEnable = true }));
        Assert.Equal(StatusCode.FailedPrecondition, await Refused(Channel(0, new LINTagChannelSettings { GateReference = true })));
        // The gate is put back so that later tests find it again.
        Device.HasGate = true;
        Session.WaitFor(() => Vm.GateAvailable);
    }

    [AvaloniaFact]
    public async Task P_HistogramAndCountsAreWhatThePlotsShow()
    {
        var remote = Remote();
        // Waits until the histogram holds enough counts for a clear peak.
        Session.WaitFor(() => HistogramTotal() > 1000);
        var histogram = await remote.GetHistogramAsync(new LINTagHistogramRequest());
        Assert.Equal((10u, 10_000u), (histogram.BinSizePs, histogram.WindowPs));
        // The reply's time bins are the correlator's x axis, the same one the plot draws.
        Assert.Equal(Correlator.XAxis, histogram.TimeBinsNs);
        var peak = histogram.TimeBinsNs[histogram.Bins.IndexOf(histogram.Bins.Max())];
        Assert.InRange(peak, 4.9, 5.1);

        var before = HistogramTotal();
        // With ClearAfter the histogram is emptied after it is read. New pairs keep arriving, so
        // the test can only check that the total dropped.
        await remote.GetHistogramAsync(new LINTagHistogramRequest { ClearAfter = true });
        Assert.True(HistogramTotal() < before);

        var counts = await remote.GetCountsAsync(new LINTagCountsRequest());
        Assert.Equal(0.04, counts.SampleIntervalS);
        // 1500 samples at 0.04 s cover 60 s. The last time is 0, so the times count back from now.
        Assert.Equal(1500, counts.TimeS.Count);
        Assert.Equal(0, counts.TimeS[^1], 9);
        Assert.Equal(8, counts.ChannelCps.Count);
        Assert.Equal(Vm.OnlineStatus.RingBuffer[1].RetrieveData().Length, counts.ChannelCps[1].Cps.Count);
        Assert.InRange(counts.ChannelCps[0].Cps[^1], 5_000u, 100_000u);

        await remote.GetCountsAsync(new LINTagCountsRequest { ClearAfter = true });
        // After ClearAfter only samples taken since are nonzero, which stays well under 100 in the
        // time that passes.
        Assert.True(Vm.OnlineStatus.RingBuffer[0].RetrieveData().Count(v => v > 0) < 100);
    }
}

/*
 * Answers each remote Sync call by reading the current device and recorder state into a reply,
 * then applying whatever the request asks to change. The work runs on the Avalonia UI thread
 * because it reads and writes view models. Per-channel fields present in the request become one
 * settings message passed to the client. A file path in the request starts or stops recording. The
 * reply is built before any change is applied, so it shows the state as it was before this call.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Grpc.Core;
using LINTag_Capture.ViewModels;
using Dravario.DAQ.Enums;
using Dravario.DAQ.LINTagV1;
using Dravario.Proto.DAQ.LINTagV1;

namespace LINTag_Capture
{
    public class LINTagRemoteService : LINTagRemote.LINTagRemoteBase
    {
        private App _app;
        private IClient _client;
        private LINtagDotPhotonsrecorderViewModel _recorder;

        /// <summary>
        /// The App, client and recorder must be registered in the Ioc container before this service
        /// is built, or GetRequiredService throws.
        /// </summary>
        public LINTagRemoteService()
        {
            _app = Ioc.Default.GetRequiredService<App>(); 
            _client = Ioc.Default.GetRequiredService<IClient>();
            _recorder = Ioc.Default.GetRequiredService<LINtagDotPhotonsrecorderViewModel>();
        }


        public override async Task<LINTagRemoteSettings> Sync(LINTagRemoteSettings request, ServerCallContext context)
        {
            // InvokeAsync passes the reply back from the UI thread, and it also carries back any
            // exception thrown by SyncImpl.
            return await Dispatcher.UIThread.InvokeAsync(() => SyncImpl(request));
        }

        private LINTagRemoteSettings SyncImpl(LINTagRemoteSettings request)
        {
            var deviceVM = _app.MainViewModel;
            if (deviceVM == null)
            {
                throw new Exception("cannot find device");
            }

            var state = deviceVM.LastDeviceState;
            var profile = state.Profile;
            var telemetry = state.Telemetry;
            var settings = state.Settings;


            // This snapshot is taken before the request is applied.
            var result = new LINTagRemoteSettings()
            {
                DeviceUrl = deviceVM.DeviceUri,
                DeviceConnected = deviceVM.DeviceState == TdcDeviceState.Connected,
                DeviceSn = profile.SerialNumber,
                DeviceUptime = TimeSpan.FromSeconds(telemetry.Uptime).ToString("g"),
                FpgaTemperature = (float)telemetry.FpgaTemperature,
                FilePath = _recorder.FilePath,
                FileNumber = _recorder.FileNumber ?? 0,
                IsRecording = _recorder.IsRecording,
                RecordChunkSeconds = _recorder.ChunkTime,
            };

            foreach (var kv in telemetry.Cps)
            {
                // Counts are scaled by 1000 and then cut off by the cast, so 12.3456 becomes
                // 12345.
                result.ChannelCps[kv.Key] = (uint)(kv.Value * 1000.0);
            }

            // Supress holds rising-edge flags in slots 0–7 and falling-edge flags in slots 8–15.
            // An edge is reported as enabled when its flag is false.
            for (uint i = 0; i < 8; i++)
            {
                // OffsetNs is the stored Offset divided by 1000, so 2500 becomes 2.5.
                var ch = new LINTagChannelSettings()
                {
                    Threshold = settings.ThresholdV[i],
                    OffsetNs = settings.Offset[i] / 1000f,
                    DeadTimePs = (uint)settings.DeadTimePs[i],
                    ProlongedDeadTime = settings.ProlongedDeadTime[i],
                    Divider = settings.Divider[i],
                    Temrinate50Ohm = settings.NimNttl[i],
                    RisingEdge = !settings.Supress[i],
                    FallingEdge = !settings.Supress[i + 8],
                    StaticCalibration = settings.StaticCalibration[i],
                };
                
                result.ChannelSettings[i]  = ch;
            }


            // Only fields the request marks as present are written, and channels missing from the
            // map are skipped. Map keys of 8 or more are never read.
            var update = new Dravario.Proto.DAQ.LINTagV1.Settings();
            for (uint i = 0; i < 8; i++)
            {
                if (request.ChannelSettings.TryGetValue(i, out var ch))
                {
                    if (ch.HasThreshold)
                    {
                        update.ThresholdV[i] = ch.Threshold;
                    }
                    if (ch.HasOffsetNs)
                    {
                        // This reverses the reply conversion, so 2.5 becomes 2500.
                        update.Offset[i] = ch.OffsetNs * 1000f;
                    }
                    if (ch.HasDeadTimePs)
                    {
                        update.DeadTimePs[i] = ch.DeadTimePs;
                    }
                    if (ch.HasProlongedDeadTime)
                    {
                        update.ProlongedDeadTime[i] = ch.ProlongedDeadTime;
                    }
                    if (ch.HasDivider)
                    {
                        update.Divider[i] = ch.Divider;
                    }
                    if (ch.HasTemrinate50Ohm)
                    {
                        update.NimNttl[i] = ch.Temrinate50Ohm;
                    }
                    if (ch.HasRisingEdge)
                    {
                        update.Supress[i] = !ch.RisingEdge;
                    }
                    if (ch.HasFallingEdge)
                    {
                        update.Supress[i + 8] = !ch.FallingEdge;
                    }
                    if (ch.HasStaticCalibration)
                    {
                        // A single calibration value is written to both edge slots of the channel.
                        update.StaticCalibration[i] = ch.StaticCalibration;
                        update.StaticCalibration[i + 8] = ch.StaticCalibration;
                    }
                }
            }

            // Update is sent even when the request holds no channel changes.
            _client.Update(update);

            if (request.HasFilePath)
            {
                // An empty path stops recording, shows "--" as the path and clears the file
                // number.
                if (request.FilePath == "")
                {
                    _recorder.IsRecording = false;
                    _recorder.FilePath = "--";
                    _recorder.FileNumber = null;
                }
                else
                {
                    // A new path restarts file numbering at 0. Chunking is turned on only when
                    // chunk seconds are given.
                    _recorder.FilePath = request.FilePath;
                    _recorder.FileNumber = 0;
                    if(request.HasRecordChunkSeconds)
                    {
                        _recorder.ChunkTime = request.RecordChunkSeconds;
                        _recorder.ChunkRecord = true;
                    } else
                    {
                        _recorder.ChunkTime = 0;
                        _recorder.ChunkRecord = false;
                    }
                    // Recording starts only after the path and chunk settings are set.
                    _recorder.IsRecording = true;
                }
            }

            return result;
        }
    }
}

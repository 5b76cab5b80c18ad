/*
 * Connects a LINTag V1 time-to-digital converter client and an online correlator to an Avalonia
 * main window. The constructor resolves the client, device state, correlator and configuration
 * from the Ioc container, subscribes to client events, sends the configured default channel
 * settings and sets the correlator's start and stop channels. Each state message updates the
 * serial, temperature, per-channel count rates and gate fields. No more than once per 33 ms, it
 * also recomputes the FWHM analysis and rebuilds the count-rate and correlation plots. Commands
 * and setters pass user changes to the correlator or device. MirrorStateToConfig copies the
 * current values back into the configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using LINTag_Capture.Configuration;
using LINTag_Capture.Views;
using Dravario.Base.Correlator;
using Dravario.DAQ;
using Dravario.DAQ.Client;
using Dravario.DAQ.Enums;
using Dravario.DAQ.LINTagV1;
using Dravario.DAQ.OnlineHistogramming;
using Dravario.Proto.DAQ.LINTagV1;
using Dravario.UI.Formatters;
using Dravario.UI.Parsers;
using Dravario.UI.Plot;
using Dravario.UI.Utils;

namespace LINTag_Capture.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Exposes _status, which receives every device state through the PushStatus subscription and
    /// holds the per-channel ring buffers that TriggerUiRender plots.
    /// </summary>
    public LINTagV1OnlineStatus OnlineStatus => _status;
    private Dravario.DAQ.LINTagV1.Client _client;
    private LINTagState _state;
    private LINTagV1OnlineStatus _status;
    private LINTagV1OnlineCorrelator _correlator;

    /// <summary>
    /// Order matters here: _client must be assigned before DeviceUri is set, because
    /// OnDeviceUriChanged uses it. Channels, _state and _correlator must exist before
    /// TriggerUiRender runs, because the render reads all three.
    /// </summary>
    public MainViewModel()
    {
        // Cps starts as eight null strings from its initializer, so the count-rate labels are set
        // to zero before any state arrives.
        for (var i = 0; i < Cps.Count; i++)
        {
            Cps[i] = "0.00";
        }

        _status = new LINTagV1OnlineStatus();
        _correlator = Ioc.Default.GetRequiredService<LINTagV1OnlineCorrelator>();

        Channels = new ObservableCollection<ChannelSettingsModel>();

        // Eight channels with Id 0 to 7 and labels "1" to "8". TriggerUiRender looks channels up
        // by Id.
        for (var i = 0; i < 8; i++)
        {
            Channels.Add(new ChannelSettingsModel($"{(i + 1)}", i));
        }


        // The explicit cast throws InvalidCastException if the registered IClient is not this
        // concrete Client type. Later code also casts its control and data clients to
        // StableClient.
        _client = (Dravario.DAQ.LINTagV1.Client)Ioc.Default.GetRequiredService<Dravario.DAQ.LINTagV1.IClient>();
        _config = Ioc.Default.GetRequiredService<LinTagCaptureConfiguration>();

        _client.StateReceived += ClientOnStatusReceived;
        _client.StateReceived += _status.PushStatus;
        _client.DataReceived += ClientOnDataReceived;
        _client.ClientConnected += ClientOnClientConnected;
        _state = Ioc.Default.GetRequiredService<LINTagState>();
        // Assigning DeviceUri already runs OnDeviceUriChanged, which points both clients at the
        // URI. A malformed or relative string makes new Uri throw UriFormatException.
        DeviceUri = _config.defaultDeviceUri;
        DeviceState = TdcDeviceState.Disconnected;

        var newUri = new Uri(DeviceUri);

        ((StableClient)_client.ControlClient).Uri = newUri;
        ((StableClient)_client.DataClient).Uri = newUri;

        var _ = ResidualPlotContainer.GenerateRandomData(0, 4096, 1024);
        PlotItems = new List<PlotItem>();
        CorrelatorPlotItems = new List<PlotItem>();
        // Starts the stopwatch that the 33 ms throttle in ClientOnStatusReceived measures against.
        // TriggerUiRender restarts it after each render.
        _renderSw.Start();
        // Initial render with empty buffers, so both plots and their Y ranges exist before the
        // first state message.
        TriggerUiRender();

        // Initialize TDC with default settings.
        var defaultSettings = new Dravario.Proto.DAQ.LINTagV1.Settings();
        // Supress holds 16 flags: index i is the rising slope of channel i and index i + 8 is its
        // falling slope. The configuration stores enabled slopes, so each flag is negated.
        for (uint i = 0; i < 8; i++)
        {
            defaultSettings.ThresholdV[i] = _config.initialThresholds[i];
            defaultSettings.NimNttl[i] = _config.initialFiftyOhmTermination[i];
            defaultSettings.Supress[i] = !_config.initialRisingSlopes[i];
            defaultSettings.Supress[i + 8] = !_config.initialFallingSlopes[i];
            defaultSettings.Divider[i] = _config.initialDivider[i];
            defaultSettings.Offset[i] = _config.initialOffsetNs[i];
            defaultSettings.DeadTimePs[i] = _config.initialDeadtimePs[i];
            defaultSettings.ProlongedDeadTime[i] = _config.initialProlongedDeadtime[i];
            defaultSettings.StaticCalibration[i] = _config.initialStaticCalibration[i];
        }
        // The defaults are sent right away, before any connection event has been seen.
        _client.Update(defaultSettings);
        
        StartChannel = _config.initialStartChannel;
        StopChannel = _config.initialStopChannel;
        // The toolkit's generated setter calls OnIsCorrelatingChanged only when the value differs
        // from the current one. If the configured value is false, SetIsOnline is therefore not
        // called here.
        IsCorrelating = _config.initialIsCorrelating;
        
        _correlator.SetChannelParameters(StartChannel, StopChannel);
    }

    private void ClientOnDataReceived(object sender, Dravario.DAQ.LINTagV1.DataPack e)
    {
    }

    

    /// <summary>
    /// A non-null URI means the client connected. A null URI means the connection is gone, and
    /// Disconnect resets the displays.
    /// </summary>
    private void ClientOnClientConnected(object sender, Uri e)
    {
        if (e != null)
        {
            DeviceState = TdcDeviceState.Connected;
            return;
        }

        Disconnect();
    }

    /// <summary>
    /// Starts as an empty message, so readers never see null before the first state arrives.
    /// </summary>
    public Dravario.Proto.DAQ.LINTagV1.State LastDeviceState { get; private set; } = new ();
    [ObservableProperty] private bool _gateAvailable;
    [ObservableProperty] private bool _gateEnable;
    [ObservableProperty] private int  _gateEpochsBefore;
    [ObservableProperty] private int  _gateEpochsAfter;
    /// <summary>
    /// The gate from the most recent state. It is null until the device reports a gate, and while
    /// it is null SendGate does nothing.
    /// </summary>
    private Dravario.Proto.DAQ.LINTagV1.Gate? _lastGate;

    /// <summary>
    /// Values outside 0 to 16 are not sent, but the property keeps them. When a state message
    /// writes the device's own value back here, the mutated clone equals _lastGate and nothing is
    /// sent.
    /// </summary>
    partial void OnGateEpochsBeforeChanged(int value)
    {
        if (value < 0 || value > 16) return;
        SendGate(g => g.EpochsBefore = (uint)value);
    }

    partial void OnGateEpochsAfterChanged(int value)
    {
        if (value < 0 || value > 16) return;
        SendGate(g => g.EpochsAfter = (uint)value);
    }

    /// <summary>
    /// Edits a clone so _lastGate keeps the device-reported gate, and sends a Settings message that
    /// carries only the gate. _lastGate is replaced only by the next state, so two quick edits both
    /// start from the last reported gate.
    /// </summary>
    private void SendGate(Action<Dravario.Proto.DAQ.LINTagV1.Gate> mutate)
    {
        if (_lastGate == null) return;
        var updated = _lastGate.Clone();
        mutate(updated);
        if (updated.Equals(_lastGate)) return;
        _client.Update(new Dravario.Proto.DAQ.LINTagV1.Settings { Gate = updated });
    }

    /// <summary>
    /// The flip is based on the last reported gate, not on the GateEnable property.
    /// </summary>
    [RelayCommand]
    public void ToggleGateEnable()
    {
        SendGate(g => g.Enable = !g.Enable);
    }

    /// <summary>
    /// Runs for every state message. The labels, count rates and gate fields update each time; the
    /// expensive FWHM analysis and plot rebuild are throttled at the end.
    /// </summary>
    private void ClientOnStatusReceived(object sender, Dravario.Proto.DAQ.LINTagV1.State e)
    {
        LastDeviceState = e;
        DeviceStatus = e;
        DeviceSerial = "Serial: " + e.Profile.SerialNumber;
        DeviceTemp = $"FPGA Temperature: {e.Telemetry.FpgaTemperature:0.00} °C";
        var cpsTexts = new string[8];
        // Counts per second become kilocounts with two decimals in the current culture. For
        // example, 12345 becomes "12.35". The collection is replaced as a whole rather than edited
        // item by item.
        for (uint i = 0; i < Cps.Count; i++)
        {
            var kiloCounts = e.Telemetry.Cps[i] / 1000.0;
            cpsTexts[i] = $"{kiloCounts:0.00}";
        }

        Cps = new ObservableCollection<string>(cpsTexts);

        // A state without Settings or Gate sets _lastGate to null, which disables gate edits. The
        // three gate properties then keep their previous values.
        var g = e.Settings?.Gate;
        _lastGate = g;
        GateAvailable = g != null;
        if (g != null)
        {
            GateEnable       = g.Enable;
            GateEpochsBefore = (int)g.EpochsBefore;
            GateEpochsAfter  = (int)g.EpochsAfter;
        }

        // If fewer than 33 ms have passed since the last render, FWHM and plots are skipped, which
        // limits rendering to about 30 times per second. Plots refresh only while state messages
        // keep arriving.
        if (_renderSw.ElapsedMilliseconds < 33)
            return;
        _updateFwhmAnalysis();
        TriggerUiRender();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemporalAccumulation))]
    private int _temporalAccumulationId;

    /// <summary>
    /// Maps the selector index 0 to 9 to 0, 100, 500, 1000, 2000, 5000, 10000, 20000, 30000 or
    /// 60000. Any other index gives 0.
    /// </summary>
    public int TemporalAccumulation
    {
        get
        {
            {
                if (TemporalAccumulationId == 0) return 0;
                if (TemporalAccumulationId == 1) return 100;
                if (TemporalAccumulationId == 2) return 500;
                if (TemporalAccumulationId == 3) return 1000;
                if (TemporalAccumulationId == 4) return 2000;
                if (TemporalAccumulationId == 5) return 5000;
                if (TemporalAccumulationId == 6) return 10000;
                if (TemporalAccumulationId == 7) return 20000;
                if (TemporalAccumulationId == 8) return 30000;
                if (TemporalAccumulationId == 9) return 60000;

                return 0;
            }
        }
    }

    partial void OnTemporalAccumulationIdChanged(int value)
    {
        // For example, index 3 passes 1000 to ConfigureRolling, together with the fixed arguments
        // 10 and 25.
        _correlator.ConfigureRolling((uint)TemporalAccumulation, 10, 25);
    }

    private void _updateFwhmAnalysis()
    {
        // With the analysis off, FwhmAnalysis is reset to a default instance. The overlay in
        // TriggerUiRender is also skipped in that case.
        if (!EnableFwhmAnalysis)
        {
            FwhmAnalysis = new Dravario.Base.Correlator.FwhmAnalysis();
            FwhmDump     = "--";
            return;
        }

        // The live histogram is read once. An empty histogram shows "--" but leaves the previous
        // FwhmAnalysis in place.
        uint[] snapshot      = _correlator.Histogram1D.Value;
        int    histogramSize = snapshot.Length;

        if (histogramSize == 0)
        {
            FwhmDump = "--";
            return;
        }

        // The buffer is reused while the bin count stays the same, and reallocated when a new
        // histogram length or bin size changes it.
        if (_fwhmSnapshot == null || _fwhmSnapshot.Length != histogramSize)
        {
            _fwhmSnapshot = new uint[histogramSize];
        }

        Array.Copy(snapshot, _fwhmSnapshot, histogramSize);

        // Resolve the visible X-axis range as indices into the histogram.
        // Bins outside that range are zeroed so they can't pollute the FWHM analysis.
        double shift = CorrelatorHistXRange.Min * 1e-9;
        double max   = CorrelatorHistXRange.Max * 1e-9;
        double binS  = TimeBinningPicoseconds * 1e-12;
        double lenS  = _correlator.HistogramLength * 1e-12;

        // Bin i is centred at (i + 0.5) * binS - lenS. For example, with a 10,000 ps length, 10 ps
        // bins and Min = -2 ns, the value is about 799.5, floored to 799. Max = 2 ns gives about
        // 1199.5, ceiled to 1200. Floor and ceiling keep partly visible bins.
        int lo = (int)Math.Floor((shift + lenS) / binS - 0.5);
        int hi = (int)Math.Ceiling((max + lenS) / binS - 0.5);
        // Clamping to valid indices means a range lying wholly outside the histogram collapses
        // onto one edge bin instead of throwing.
        lo = Math.Max(0, Math.Min(histogramSize - 1, lo));
        hi = Math.Max(0, Math.Min(histogramSize - 1, hi));
        if (hi < lo)
        {
            FwhmDump = "Invalid range (Max < Min)";
            return;
        }

        // Zeroes bins 0 to lo - 1 and hi + 1 to the end. For example, with 2000 bins and hi =
        // 1200, 799 bins are cleared starting at 1201.
        if (lo > 0) Array.Clear(_fwhmSnapshot, 0, lo);
        if (hi < histogramSize - 1)
            Array.Clear(_fwhmSnapshot, hi + 1, histogramSize - 1 - hi);

        // The analyzer receives bin width and half length in seconds. The result is both shown as
        // text and stored for the overlay.
        var result = FwhmAnalyzer.Analyze(_fwhmSnapshot, binS, lenS);
        FwhmDump     = result.ToString();
        FwhmAnalysis = result;
    }

    /// <summary>
    /// Y-axis range for a count plot, sized to the visible data. Linear plots
    /// span [min - 0.1*(max - min), max + 0.1*(max - min)] clipped at 0;
    /// log plots span [1, 10 * max].
    /// </summary>
    private static PlotViewRange AutoCountYRange(double min, double max, bool log)
    {
        // No data leaves maxVal at 0 and minVal at 1e16, so the fixed range [0, 10], or [1, 10] on
        // a log axis, is used.
        if (max <= 0 || min > max)
            return new PlotViewRange(log ? 1 : 0, 10, log, 1e-11);

        // For example, max = 500 gives [1, 5000]. The upper bound is never below 10.
        if (log)
            return new PlotViewRange(1, Math.Max(10 * max, 10), true, 1e-11);

        // For example, min = 100 and max = 300 give diff = 200 and the range [80, 320].
        var diff = max - min;
        return new PlotViewRange(Math.Max(0, min - 0.1 * diff), Math.Max(max + 0.1 * diff, 10), false, 1e-11);
    }

    /// <summary>
    /// Rebuilds the count-rate plot from the ring buffers and the correlation plot from the
    /// histogram, adds the FWHM overlay, updates the overflow brushes and restarts the render
    /// stopwatch.
    /// </summary>
    private void TriggerUiRender()
    {
        var plotItems = new List<PlotItem>();

        var minVal = 1E16;
        var maxVal = 0.0;

        for (var i = 0; i < 8; i++)
        {
            // Channels with ShowCps false are skipped. A channel not found by Id counts as shown,
            // because null == false is false.
            if (Channels.FirstOrDefault(c => c.Id == i)?.ShowCps == false) continue;

            double tempVal = 0;
            var yZero = true;

            PlotItem newItem = new PlotItem()
            {
                Color = (Dravario.UI.Utils.Color)PlotPalette.Palette[i],
                Style = PlotItemStyle.Line,
                Points = new List<Dravario.UI.Utils.Point>(),
                Label = $"Channel {(i + 1)}",
            };
            // Sample j is plotted at j / 25 - 60. For example, j = 1500 lands at x = 0.
            var data = _status.RingBuffer[i].RetrieveData();
            for (var j = 0; j < _status.RingBuffer[i].Length; j++)
            {
                tempVal = (data[j]);
                // A channel whose buffer is all zero is not added to the plot.
                if (tempVal > 0) yZero = false;
                var newX = j / 25.0;
                switch (Ylogcps)
                {
                    case true:
                        // On a log axis, 1 is added so zero counts stay drawable. The Y range
                        // below is computed from raw values, so it ignores this offset.
                        newItem.Points.Add(new Dravario.UI.Utils.Point(newX - 60, tempVal + 1));
                        break;
                    case false:
                        newItem.Points.Add(new Dravario.UI.Utils.Point(newX - 60, tempVal));
                        break;
                }

                // Only samples strictly inside the visible X range feed the shared min and max
                // across all channels.
                if (newX - 60 > HistXRange.Min && newX - 60 < HistXRange.Max)
                {
                    minVal = Math.Min(minVal, data[j]);
                    maxVal = Math.Max(maxVal, data[j]);
                }
            }

            if (!yZero) plotItems.Add(newItem);
        }

        PlotItems = plotItems;

        HistYRange = AutoCountYRange(minVal, maxVal, Ylogcps);

        // The correlator labels and the device URI are synchronized once per render.
        _updateCorrelatorUIValues();
        _updateDeviceUriFromClient();


        plotItems = new List<PlotItem>();

        minVal = 1E16;
        maxVal = 0.0;

        PlotItem newPlotItem = new PlotItem()
        {
            Color = (Dravario.UI.Utils.Color)"#FFFF0000",
            Style = PlotItemStyle.Line,
            Points = new List<Dravario.UI.Utils.Point>(),
            Label = "Correlation",
        };

        var hVal = _correlator.Histogram1D.Value;
        var xVal = _correlator.XAxis;
        // Only bins whose x value lies strictly inside the visible correlator range are plotted
        // and used for the Y range.
        for (var i = 0; i < hVal.Length; i++)
        {
            if (xVal[i] > CorrelatorHistXRange.Min && xVal[i] < CorrelatorHistXRange.Max)
            {
                switch (Yloghistogramm)
                {
                    case true:
                        // The 0.1 offset keeps empty bins drawable on a log axis. The overlay
                        // below is raised by the same 0.1.
                        newPlotItem.Points.Add(new Dravario.UI.Utils.Point(xVal[i], hVal[i] + 0.1));
                        break;
                    case false:
                        newPlotItem.Points.Add(new Dravario.UI.Utils.Point(xVal[i], hVal[i]));
                        break;
                }

                minVal = Math.Min(minVal, hVal[i]);
                maxVal = Math.Max(maxVal, hVal[i]);
            }
        }

        // The correlation trace is always added, even when no bin is visible, unlike the
        // per-channel traces.
        plotItems.Add(newPlotItem);

        // FWHM overlay (drawn last so it sits on top of the autocorrelation trace).
        if (EnableFwhmAnalysis)
        {
            // The line runs from the lower edge of the rising bin to the upper
            // edge of the falling bin, converted from seconds to ns.
            const double nsPerSec = 1e9;
            double dxS            = TimeBinningPicoseconds * 1e-12;
            // For example, RisingTime = 1e-9 s with 10 ps bins gives (1e-9 - 5e-12) * 1e9 = 0.995
            // ns. TotalFwhm is in seconds, so the label multiplies by 1e12 to show picoseconds.
            double risingNs       = (FwhmAnalysis.RisingTime  - 0.5 * dxS) * nsPerSec;
            double fallingNs      = (FwhmAnalysis.FallingTime + 0.5 * dxS) * nsPerSec;
            double halfMaxY       = FwhmAnalysis.HalfMax;
            if (Yloghistogramm)
                halfMaxY += 0.1;

            var fwhmItem = new PlotItem
            {
                Color      = (Dravario.UI.Utils.Color)"#FF20E665",
                Style      = PlotItemStyle.DashedLine,
                StrokeWidth = 2,
                Points = new List<Dravario.UI.Utils.Point>
                {
                    new(risingNs,  halfMaxY),
                    new(fallingNs, halfMaxY),
                },
                Label      = $"FWHM: {FwhmAnalysis.TotalFwhm * 1e12:0.##} ps",
            };
            plotItems.Add(fwhmItem);
        }

        CorrelatorPlotItems = plotItems;

        CorrelatorHistYRange = AutoCountYRange(minVal, maxVal, Yloghistogramm);

        uint recorderOverflowColor = DravarioPalette.NeutralGrey;
        if (_state.RecorderOverflow)
        {
            recorderOverflowColor = DravarioPalette.RadicalRed;
        }

        // SolidColorBrush is an Avalonia object, so it is created inside the post to the UI
        // thread.
        Dispatcher.UIThread.Post(() =>
        {
            RecorderOverflowBrush = new SolidColorBrush(recorderOverflowColor);
        });
        // The 33 ms throttle gap is measured from the end of this render.
        _renderSw.Restart();
    }

    public IBrush DeviceStateFormat => TdcDeviceStateFormatter.getBrushFromTdcState(DeviceState);

    /// <summary>
    /// Creates a new brush on every read. DeviceState changes notify this property.
    /// </summary>
    public IBrush TdcRelatedFontColor =>
        DeviceState == TdcDeviceState.Connected
            ? new SolidColorBrush(Colors.White.ToUInt32())
            : new SolidColorBrush(DravarioPalette.NeutralGrey);
    
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAbleToToggleInit))]
    private string _deviceUri;

    /// <summary>
    /// Both control and data clients always share the same URI. An invalid text throws
    /// UriFormatException from this handler.
    /// </summary>
    partial void OnDeviceUriChanged(string value)
    {
        var newUri = new Uri(DeviceUri);

        ((StableClient)_client.ControlClient).Uri = newUri;
        ((StableClient)_client.DataClient).Uri = newUri;
    }


    /// <summary>
    /// A change of device state also notifies the six dependent properties listed above, so bound
    /// enable flags and colours follow it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeviceStateFormat))]
    [NotifyPropertyChangedFor(nameof(OnlineButtonActive))]
    [NotifyPropertyChangedFor(nameof(IsAbleToRecord))]
    [NotifyPropertyChangedFor(nameof(EnableTdcSettings))]
    [NotifyPropertyChangedFor(nameof(TdcRelatedFontColor))]
    [NotifyPropertyChangedFor(nameof(IsAbleToToggleInit))]
    private TdcDeviceState _deviceState;

    [RelayCommand]
    public void ToggleRecord()
    {
        // Only flips the flag. RecordingState in turn notifies IsAbleToBrowse and RecordingBrush.
        RecordingState = !RecordingState;
    }

    [ObservableProperty] private IBrush _recorderOverflowBrush;
    [ObservableProperty] private IBrush _correlatorOverflowBrush;

    [RelayCommand]
    public void ClearCommand()
    {
        // Clears both the count-rate ring buffers and the correlator. The next two commands clear
        // only one of them.
        _status.ClearBuffers();
        _correlator.Clear();
    }

    [RelayCommand]
    public void ClearCorrCommand()
    {
        _correlator.Clear();
    }

    [RelayCommand]
    public void ClearCpsCommand()
    {
        _status.ClearBuffers();
    }

    public IBrush RecordingBrush => RecordingState
        ? new SolidColorBrush(DravarioPalette.RadicalRed)
        : new SolidColorBrush(DravarioPalette.NeutralGrey);

    public bool IsAbleToBrowse => !RecordingState;

    public bool IsAbleToRecord
    {
        get { return DeviceState == TdcDeviceState.Connected && FilePath != string.Empty; }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAbleToRecord))]
    private string _filePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAbleToBrowse))]
    [NotifyPropertyChangedFor(nameof(RecordingBrush))]
    private bool _recordingState;

    [RelayCommand]
    public async Task Browse_Clicked()
    {
        // A cancelled picker returns null and leaves the path unchanged. Otherwise the extension
        // is replaced. For example, "run1.photons" becomes "run1.histogram", which is stored in
        // HistogramFilePath, not FilePath.
        var filePath = await GetPath();
        if (filePath == null)
        {
            return;
        }

        var rawPath = filePath.Path.LocalPath;
        rawPath = Path.ChangeExtension(rawPath, null);
        rawPath = Path.ChangeExtension(rawPath, ".histogram");

        HistogramFilePath = rawPath;
    }

    public async Task<IStorageFile> GetPath()
    {
        // Assumes a classic desktop lifetime with a main window. Under another lifetime, the cast
        // throws.
        var topLevel = ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!;

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions() { DefaultExtension = "photons" });

        return file;
    }

    [ObservableProperty] private List<PlotItem> _plotItems;

    [ObservableProperty] private PanZoomConstraints _histXRangeConstraints;
    [ObservableProperty] private PlotViewRange _histXRange;
    [ObservableProperty] private PlotViewRange _histYRange;
    [ObservableProperty] private List<PlotItem> _correlatorPlotItems;

    [ObservableProperty] private PanZoomConstraints _correlatorHistXRangeConstraints;
    [ObservableProperty] private PlotViewRange _correlatorHistXRange;
    [ObservableProperty] private PlotViewRange _correlatorHistYRange;

    [ObservableProperty]
    private bool _yloghistogramm;
    [ObservableProperty]
    private bool _ylogcps;

    [ObservableProperty] private bool _isCorrelating;

    partial void OnIsCorrelatingChanged(bool value)
    {
        // Switches the correlator online or offline whenever the bound flag changes.
        _correlator.SetIsOnline(value);
    }

    [RelayCommand]
    public void SaveHistogram()
    {
        // No file chosen yet: the path is null or empty.
        if (string.IsNullOrEmpty(HistogramFilePath))
        {
            return;
        }

        // An existing file is deleted first. I/O exceptions from the delete or the write propagate
        // to the caller.
        if (File.Exists(HistogramFilePath))
        {
            File.Delete(HistogramFilePath);
        }

        using (StreamWriter writer = new StreamWriter(HistogramFilePath))
        {
            // Values are separated by ";\n" with no trailing separator. For example, [3, 0, 7] is
            // written as "3;\n0;\n7".
            writer.Write(String.Join(";\n", _correlator.Histogram1D.Value));
        }
    }

    public void SetTimeBinningSelectorIndex(int id)
    {
        // The index is set first so TimeBinningPicoseconds already reflects the new choice when it
        // is passed to the correlator.
        TimeBinningSelectorIndex = id;
        _correlator.SetBinsize(TimeBinningPicoseconds);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimeBinningPicoseconds))]
    private int _timeBinningSelectorIndex;

    public uint TimeBinningPicoseconds
    {
        get
        {
            // Any index above 4, or a negative index, falls through to 100 ps.
            return TimeBinningSelectorIndex switch
            {
                0 => 1,
                1 => 5,
                2 => 10,
                3 => 25,
                4 => 50,
                _ => 100,
            };
        }
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CorrelatorTypeIndex))]
    public System.Type _correlatorType;

    public int CorrelatorTypeIndex
    {
        // Index 0 means StartStopMergeCorrelator; any other type, including null, gives 1.
        get { return CorrelatorType == typeof(StartStopMergeCorrelator) ? 0 : 1; }
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HistogramLengthProxyText))]
    private uint _histogramLengthPs;

    public string HistogramLengthProxyText
    {
        // Converts picoseconds to seconds before formatting. For example, 10,000 ps becomes 1e-8
        // s.
        get => TypeDoubleSIUnitFormatter.FormatDoubleToSiUnit((HistogramLengthPs) * 1E-12, "s", "n", 0);
    }

    private uint _clipHistogramLength(uint newVal)
    {
        // Holds the length between 3,000 and 1,000,000 ps. For example, 2,000,000 becomes
        // 1,000,000.
        newVal = Math.Min(newVal, 1000_000);
        newVal = Math.Max(newVal, 3000);
        return newVal;
    }

    private void _updateHistogramXConstraints()
    {
        // The length in ps divided by 1000 gives ns, and the axis is symmetric around zero. For
        // example, 10,000 ps allows -10 to 10 ns.
        var halfLength = _correlator.HistogramLength / 1000.0;
        var minVal     = -1 * (halfLength);
        var maxVal     = (halfLength);
        CorrelatorHistXRangeConstraints = new PanZoomConstraints(minVal, maxVal, 0.01);
    }

    [RelayCommand]
    public void DecrementHistogramLength()
    {
        // HistogramLength is unsigned, so below 5000 the step goes to 0 instead of wrapping, and
        // the clip then gives the 3,000 ps minimum.
        var newHistLength = _clipHistogramLength(_correlator.HistogramLength > 5000 ? _correlator.HistogramLength - 5000 : 0);
        _correlator.SetHistogramLengthPs(newHistLength);
        HistogramLengthPs = newHistLength;
    }

    [RelayCommand]
    public void IncrementHistogramLength()
    {
        // For example, 998,000 + 5,000 is clipped to 1,000,000.
        var newHistLength = _clipHistogramLength(_correlator.HistogramLength + 5000);
        _correlator.SetHistogramLengthPs(newHistLength);
        HistogramLengthPs = newHistLength;
    }

    [RelayCommand]
    public void SetHistogramLength(object newText)
    {
        if (newText == null)
        {
            return;
        }

        // The text is parsed as seconds with an SI prefix and scaled to picoseconds. For example,
        // "10n" gives 10,000 ps; a negative or too large value is held to the UInt32 range first.
        var newHistLength = Convert.ToUInt32(Math.Clamp(
            SIPrefixUnitStringToDouble.ParseSIPrefixUnitStringToDouble((string)newText, "") * 1E12, 0, uint.MaxValue));
        _correlator.SetHistogramLengthPs(_clipHistogramLength(newHistLength));
        // The property takes the parsed value, while the correlator gets the clipped one. The next
        // render's UI post replaces the property with the correlator's HistogramLength.
        HistogramLengthPs = newHistLength;
    }

    public void SetCorrelatorMode(System.Type newCorrelatorType)
    {
        // The correlator is switched first, and the bound property then follows.
        _correlator.SetCorrelatorType(newCorrelatorType);
        CorrelatorType = newCorrelatorType;
    }

    [ObservableProperty] private string _decodingEnqueued;
    [ObservableProperty] private string _correlationEnqueued;

    [ObservableProperty] private string _fwhmDump;
    [ObservableProperty] private FwhmAnalysis _fwhmAnalysis;

    [ObservableProperty]
    private bool _enableFwhmAnalysis;

    /// <summary>
    /// Reusable buffer the FWHM analyzer reads from every UI tick. It is a
    /// snapshot of <c>_correlator.Histogram1D.Value</c> with bins outside the
    /// visible range zeroed, so the live histogram is never mutated.
    /// </summary>
    private uint[] _fwhmSnapshot;

    /// <summary>
    /// Formats the queue counts and posts a block that copies the correlator's settings back into
    /// the bound properties. The values are read when the post runs, not when it is queued.
    /// </summary>
    private void _updateCorrelatorUIValues()
    {
        DecodingEnqueued     = ScientificNumberFormatter.FormatScientificNumber(_correlator.DecoderQueueCount, 1);
        CorrelationEnqueued  = ScientificNumberFormatter.FormatScientificNumber(_correlator.CorrelatorQueueCount, 1);
        uint newColor = DravarioPalette.NeutralGrey;

        if (_correlator.IsOverflow)
        {
            newColor = DravarioPalette.RadicalRed;
        }

        Dispatcher.UIThread.Post(() =>
        {
            CorrelatorOverflowBrush = new SolidColorBrush(newColor);

            // These assignments do not call back into the correlator, because the correlator calls
            // live in the Set methods, not in property-changed handlers.
            HistogramLengthPs = _correlator.HistogramLength;
            CorrelatorType    = _correlator.CorrelatorType;
            TimeBinningSelectorIndex = _correlator.BinSizeIndex;
            StartChannel             = _correlator.StartChannel;
            StopChannel              = _correlator.StopChannel;

            _updateHistogramXConstraints();
        });
    }

    [ObservableProperty] private string _histogramFilePath;
    private readonly LinTagCaptureConfiguration _config;

    private void _updateDeviceUriFromClient()
    {
        if (DeviceUri != ((StableClient)_client.ControlClient).Uri.ToString())
        {
            DeviceUri = ((StableClient)_client.ControlClient).Uri.ToString();
        }
    }

    public void SetStartChannel(int chan)
    {
        StartChannel = chan;
        // Start and stop are always sent together, with the other channel's current value.
        _correlator.SetChannelParameters(StartChannel, StopChannel);
    }

    public void SetStopChannel(int chan)
    {
        StopChannel = chan;
        _correlator.SetChannelParameters(StartChannel, StopChannel);
    }

    [ObservableProperty] private int _startChannel;
    [ObservableProperty] private int _stopChannel;

    [ObservableProperty] private ObservableCollection<string> _cps = new(new string[8]);
    [ObservableProperty] private ObservableCollection<ChannelSettingsModel> _channels;
    [ObservableProperty] private Dravario.Proto.DAQ.LINTagV1.State _deviceStatus;

    [ObservableProperty] private string _deviceSerial;

    public bool EnableTdcSettings => DeviceState == TdcDeviceState.Connected;
    public bool OnlineButtonActive => DeviceState is TdcDeviceState.Connecting or TdcDeviceState.Connected;
    public bool ShowUrlSection => _config.showUrlSection;
    public bool ShowCorrelatorSavingSection => _config.showCorrelatorSavingSection;
    public string DefaultDeviceUri => _config.defaultDeviceUri;

    /// <summary>
    /// Pushes the current MainViewModel state back into the configuration.
    /// </summary>
    public void MirrorStateToConfig()
    {
        _config.defaultDeviceUri = DeviceUri;
        _config.initialStartChannel = StartChannel;
        _config.initialStopChannel = StopChannel;
        _config.initialIsCorrelating = IsCorrelating;

        // This is the inverse of the constructor's mapping: Hiz is negated to fifty-ohm
        // termination, and the slopes are stored as enabled. The method only assigns fields of
        // _config.
        for (int i = 0; i < 8 && i < Channels.Count; i++)
        {
            var ch = Channels[i];
            _config.initialThresholds[i]         = (float)ch.ThresholdValue;
            _config.initialFiftyOhmTermination[i] = !ch.Hiz;
            _config.initialRisingSlopes[i]        = ch.EnableRising;
            _config.initialFallingSlopes[i]       = ch.EnableFalling;
            _config.initialDivider[i]             = (uint)ch.Divider;
            _config.initialOffsetNs[i]            = (float)ch.OffsetNs;
            _config.initialDeadtimePs[i]          = ch.DeadtimePs;
            _config.initialProlongedDeadtime[i]   = ch.ProlongedDeadtime;
            _config.initialStaticCalibration[i]   = ch.StaticCalibration;
        }
    }

    [ObservableProperty]
    private string _deviceTemp;

    public bool IsAbleToToggleInit => DeviceState != TdcDeviceState.Disconnected && DeviceUri != "";

    private void Disconnect()
    {
        // Resets the state, labels and count rates. The gate fields and plots are left as they
        // are.
        DeviceState = TdcDeviceState.Disconnected;
        DeviceSerial = "Serial: --";
        DeviceTemp = "FPGA Temperature: --";
        var cpsTexts = new string[8];
        for (var i = 0; i < Cps.Count; i++)
        {
            cpsTexts[i]= "0.00";
        }

        Cps = new ObservableCollection<string>(cpsTexts);
    }

    [ObservableProperty]
    private string _stopOffsetText;

    /// <summary>
    /// Each window field holds at most one instance. Its Closed handler clears the field, so the
    /// next Open call creates a new window.
    /// </summary>
    private readonly Stopwatch                             _renderSw                    = new();
    private LINTag_Capture.Views.ChannelSettings           _channelSettingsWindow;
    private LINTag_Capture.Views.MainSettingsWindow        _mainSettingsWindow;
    private LINTag_Capture.Views.OnlineHistogrammingStatsWindow _statsWindow;

    [RelayCommand]
    public void OpenChannelDetails()
    {
        // A second call brings the open window to the front instead of creating another.
        if (_channelSettingsWindow == null)
        {
            _channelSettingsWindow = new LINTag_Capture.Views.ChannelSettings();
            _channelSettingsWindow.Closed += (_, _) => _channelSettingsWindow = null;
            _channelSettingsWindow.Show();
        }
        else
        {
            _channelSettingsWindow.Activate();
        }
    }

    /// <summary>
    /// Closes all child windows (channel settings, main settings, statistics) if they are open.
    /// </summary>
    public void CloseAllChildWindow()
    {
        // Close raises Closed, whose handlers set these fields back to null.
        if (_channelSettingsWindow != null)
        {
            _channelSettingsWindow.Close();
        }

        if (_mainSettingsWindow != null)
        {
            _mainSettingsWindow.Close();
        }

        if (_statsWindow != null)
        {
            _statsWindow.Close();
        }
    }

    [RelayCommand]
    public void OpenMainSettingsDetails()
    {
        if (_mainSettingsWindow == null)
        {
            _mainSettingsWindow = new LINTag_Capture.Views.MainSettingsWindow();
            _mainSettingsWindow.Closed += (_, _) => _mainSettingsWindow = null;
            _mainSettingsWindow.Show();
        }
        else
        {
            _mainSettingsWindow?.Activate();
        }
    }

    [RelayCommand]
    public void OpenOnlineHistogrammingStats()
    {
        if (_statsWindow == null)
        {
            _statsWindow = new LINTag_Capture.Views.OnlineHistogrammingStatsWindow();
            _statsWindow.Closed += (_, _) => _statsWindow = null;
            _statsWindow.Show();
        }
        else
        {
            _statsWindow.Activate();
        }
    }

    [RelayCommand]
    public void IncrementStopOffset()
    {
        // One step is 1000 ps, which is 1 ns.
        AddStopOffset(1000);
    }

    [RelayCommand]
    public void DecrementStopOffset()
    {
        AddStopOffset(-1000);
    }

    /// <summary>
    /// Adds the delta (ps) to the Stop offset and refreshes
    /// the StopOffsetText binding.
    /// </summary>
    private void AddStopOffset(int delta)
    {
        // The text is reformatted from the correlator's value after the addition.
        _correlator.StopOffsetPs += delta;
        StopOffsetText           =  FormatOffsetPs(_correlator.StopOffsetPs);
    }

    /// <summary>
    /// Parses a string of the supported forms <c>ps</c>, <c>ns</c>,
    /// <c>us</c> or <c>µs</c> (case-insensitive) into picoseconds. Returns
    /// <c>null</c> if the value cannot be parsed.
    /// </summary>
    private static int? ParseOffsetPs(string s)
    {
        // Spaces are removed and a comma becomes a decimal point. For example, "1,5 ns" becomes
        // "1.5ns" and gives 1500 ps.
        s = s.Replace(" ", "").Replace(',', '.').ToLowerInvariant();
        // A value without a unit counts as ns. For example, "250" gives 250,000 ps and "2us" gives
        // 2,000,000 ps.
        double multiplier = 1000.0; // default = ns
        if (s.EndsWith("ps"))
        {
            multiplier = 1.0;
            s          = s[..^2];
        }
        else if (s.EndsWith("ns"))
        {
            multiplier = 1000.0;
            s          = s[..^2];
        }
        else if (s.EndsWith("us") || s.EndsWith("µs"))
        {
            multiplier = 1_000_000.0;
            s          = s[..^2];
        }

        if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out double value))
            return null;

        return (int)Math.Round(value * multiplier);
    }

    /// <summary>
    /// Renders a picosecond value as a ns string with a fixed unit, e.g.
    /// 0 ps → "0 ns", 1234 ps → "1.234 ns".
    /// </summary>
    private static string FormatOffsetPs(int ps)
    {
        // Up to three decimals in the invariant culture. For example, -1500 gives "-1.5 ns".
        double ns = ps / 1000.0;
        return ns.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " ns";
    }

    [RelayCommand]
    public void SetStopOffset(object newText)
    {
        // A non-string or unparseable input is ignored, and both the offset and its text stay
        // unchanged.
        if (newText is not string s) return;
        var parsed = ParseOffsetPs(s);
        if (parsed == null) return;

        _correlator.StopOffsetPs = parsed.Value;
        StopOffsetText = FormatOffsetPs(parsed.Value);
    }
}

/*
 * Acts as the view-model behind the instrument's main window: it resolves the device client, a
 * shared correlator and device state from the service container, then feeds bound properties and
 * plot item lists from them. Each State event from the client updates the serial, temperature and
 * count-rate texts at once, and at most about every 33 ms also refreshes the FWHM fit and rebuilds
 * both plots. The constructor must run first; it wires the client events, points the client at the
 * configured URI and pushes the stored channel settings to the device. Commands and setters
 * forward operator edits to the correlator and read its values back on each render, while
 * MirrorStateToConfig copies the current state back into the configuration object.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using LINTag_Capture.Views;
using Dravario.Base.Correlator;
using Dravario.Base;
using Dravario.DAQ.Client;
using Dravario.UI.Parsers;
using Dravario.DAQ.Enums;
using Dravario.DAQ.LINTagV1;
using Dravario.DAQ.OnlineHistogramming;
using Dravario.Proto.DAQ.LINTagV1;
using Dravario.UI.Formatters;
using Dravario.UI.Plot;
using Dravario.UI.Utils;
using Color = Dravario.UI.Utils.Color;
using LINTag_Capture.Configuration;
using Point = Dravario.UI.Utils.Point;

namespace LINTag_Capture.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    // Services.
    private Client _client;
    /// <summary>
    /// Device state from the service container; only its RecorderOverflow flag is read, to colour
    /// the recorder overflow indicator.
    /// </summary>
    private LINTagState _state;
    /// <summary>
    /// Count-rate history, fed by the client's StateReceived event; its per-channel ring buffers
    /// are what the rate plot draws.
    /// </summary>
    private LINTagV1OnlineStatus _status;
    /// <summary>
    /// Correlator instance taken from the service container, so any other holder of it sees the
    /// same settings and histogram.
    /// </summary>
    private LINTagV1OnlineCorrelator _correlator;
    private readonly LinTagCaptureConfiguration _config;
    
    // GUI.
    public State LastDeviceState { get; private set; } = new State();
    [ObservableProperty] private string _tdcFrequency;
    [ObservableProperty] private int _clockSourceSelection;
    [ObservableProperty] private State _deviceStatus;
    [ObservableProperty] private string _deviceSerial;
    [ObservableProperty] private string _deviceTemp;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAbleToToggleInit))] private string _deviceUri;

    /// <summary>
    /// Changing the device state re-evaluates every derived enable flag and brush listed here, so
    /// the bound controls follow connect and disconnect.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DeviceStateFormat))]
    [NotifyPropertyChangedFor(nameof(OnlineButtonActive))]
    [NotifyPropertyChangedFor(nameof(IsAbleToRecord))]
    [NotifyPropertyChangedFor(nameof(EnableTdcSettings))]
    [NotifyPropertyChangedFor(nameof(TdcRelatedFontColor))]
    [NotifyPropertyChangedFor(nameof(IsAbleToToggleInit))]
    private TdcDeviceState _deviceState;

    public IBrush DeviceStateFormat => TdcDeviceStateFormatter.getBrushFromTdcState(DeviceState);

    public IBrush TdcRelatedFontColor
    {
        get
        {
            if (DeviceState == TdcDeviceState.Online)
            {
                return new SolidColorBrush((0xFFFFFFFF));
            }
            return new SolidColorBrush(DravarioPalette.NeutralGrey);
        }
    }

    /// <summary>
    /// Toggling is blocked while a connection attempt is in progress or when no URI is entered.
    /// </summary>
    public bool IsAbleToToggleInit
    {
        get { return DeviceState != TdcDeviceState.Connecting && DeviceUri != ""; }
    }

    public bool EnableTdcSettings => DeviceState == TdcDeviceState.Online;
    /// <summary>
    /// True only in the two settled states, so the button is disabled during any transitional state
    /// such as Connecting.
    /// </summary>
    public bool OnlineButtonActive
    {
        get
        {
            if (DeviceState == TdcDeviceState.Offline || DeviceState == TdcDeviceState.Online)
            {
                return true;
            }
            return false;
        }
    }
    [ObservableProperty] private IBrush _recorderOverflowBrush;
    [ObservableProperty] private IBrush _correlatorOverflowBrush;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAbleToRecord))] private string _filePath;

    /// <summary>
    /// Only flips the flag; the bound brush and browse enable follow through the notifications on
    /// the flag.
    /// </summary>
    [RelayCommand]
    public void ToggleRecord()
    {
        RecordingState = !RecordingState;
    }

    /// <summary>
    /// Clears both the count-rate buffers and the correlation histogram; the two commands below
    /// clear each one alone.
    /// </summary>
    [RelayCommand]
    public void ClearCommand()
    {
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

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsAbleToBrowse))] [NotifyPropertyChangedFor(nameof(RecordingBrush))]
    private bool _recordingState;

    public IBrush RecordingBrush
    {
        get
        {
            if (RecordingState)
            {
                return new SolidColorBrush(DravarioPalette.RadicalRed);
            }
            return new SolidColorBrush(DravarioPalette.NeutralGrey);
        }
    }
    public bool IsAbleToBrowse => !RecordingState;
    /// <summary>
    /// Recording needs a live device and a non-empty FilePath.
    /// </summary>
    public bool IsAbleToRecord
    {
        get
        {
            if (DeviceState == TdcDeviceState.Online && FilePath != "")
            {
                return true;
            }
            return false;
        }
    }

    /*
     * Histogram
     */
    [ObservableProperty] private List<PlotItem> _plotItems;
    [ObservableProperty] private PanZoomConstraints _histXRangeConstraints;
    [ObservableProperty] private PlotViewRange _histXRange;
    [ObservableProperty] private PlotViewRange _histYRange;
    
    /*
     * Correlation
     */
    [ObservableProperty] private List<PlotItem> _correlatorPlotItems;
    [ObservableProperty] private PanZoomConstraints _correlatorHistXRangeConstraints;
    [ObservableProperty] private PlotViewRange _correlatorHistXRange;
    [ObservableProperty] private PlotViewRange _correlatorHistYRange;
    [ObservableProperty] private bool _isCorrelating;
    [ObservableProperty] private string _decodingEnqueued;
    [ObservableProperty] private string _correlationEnqueued;

    /*
     * FWHM (auto-fit, updated per UI tick -- only when enabled).
     */
    [ObservableProperty] private string _fwhmDump;
    [ObservableProperty] private FwhmAnalysis _fwhmAnalysis = new FwhmAnalysis();
    [ObservableProperty] private bool _enableFwhmAnalysis;
    // Reused snapshot buffer for the analyzer (avoids per-tick allocations).
    private uint[] _fwhmSnapshot;

    [ObservableProperty] private string _histogramFilePath;

    // Y range for the count axis.
    // Linear: 10% of the span below the minimum (never below zero) and above
    // the maximum, at least up to 10.
    // Log: from 1 up to one decade above the maximum, at least up to 10.
    private static PlotViewRange AutoCountYRange(double min, double max, bool log)
    {
        const double steadyStateEps = 1e-11;
        if (max <= 0d || min > max)
        {
            return new PlotViewRange(log ? 1d : 0d, 10d, log: log, steadyStateEps: steadyStateEps);
        }
        if (log)
        {
            return new PlotViewRange(1d, Math.Max(10d * max, 10d), log: true, steadyStateEps: steadyStateEps);
        }
        const double spacing = 0.1d;
        double span = max - min;
        return new PlotViewRange(Math.Max(0d, min - spacing * span), Math.Max(max + spacing * span, 10d),
            log: false, steadyStateEps: steadyStateEps);
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TimeBinningPicoseconds))]
    private int _timeBinningSelectorIndex;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CorrelatorTypeIndex))]
    public Type _correlatorType;
    /// <summary>
    /// Maps the current correlator type to a selector index: 0 for StartStopMergeCorrelator and 1
    /// for any other type, including null.
    /// </summary>
    private int CorrelatorTypeIndex
    {
        get
        {
            if (CorrelatorType == typeof(StartStopMergeCorrelator)) return 0;
            return 1;
        }
    }
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HistogramLengthProxyText))] private uint _histogramLengthPs;
    /// <summary>
    /// Converts picoseconds to seconds before SI formatting, e.g. 50000 ps becomes 5e-8 s.
    /// </summary>
    public string HistogramLengthProxyText
    {
        get
        {
            return TypeDoubleSIUnitFormatter.FormatDoubleToSiUnit(HistogramLengthPs * 1e-12, "s", "n");
        }
    }

    /// <summary>
    /// Keeps a histogram length, in picoseconds, within 3000 to 1000000; e.g. 1200000 becomes
    /// 1000000 and 2000 becomes 3000.
    /// </summary>
    private uint _clipHistogramLength(uint newVal)
    {
        const uint MAX_VAL = 1000000;
        const uint MIN_VAL = 3000;
        newVal = uint.Min(newVal, MAX_VAL);
        newVal = uint.Max(newVal, MIN_VAL);
        return newVal;
    }

    /// <summary>
    /// Lets the correlation plot pan symmetrically around zero by the histogram length converted to
    /// ns, e.g. 50000 ps allows -50 to 50 ns.
    /// </summary>
    private void _updateHistogramXConstraints()
    {
        var newRange = _correlator.HistogramLength / 1000.0;
        const double newSteadyStateEps = 0.01;  // 10 ps steady state gap
        CorrelatorHistXRangeConstraints = new PanZoomConstraints(-1 * newRange, newRange, newSteadyStateEps);
    }

    /// <summary>
    /// Steps of 5000 ps, clipped to the allowed range before reaching the correlator.
    /// </summary>
    [RelayCommand]
    public void DecrementHistogramLength()
    {
        // HistogramLength is unsigned, so below 5000 the step goes to 0 instead of wrapping.
        var newVal = _clipHistogramLength(_correlator.HistogramLength > 5000 ? _correlator.HistogramLength - 5000 : 0);
        _correlator.SetHistogramLengthPs(newVal);
        HistogramLengthPs = newVal;
    }
    [RelayCommand]
    public void IncrementHistogramLength()
    {
        var newVal = _clipHistogramLength(_correlator.HistogramLength + 5000);
        _correlator.SetHistogramLengthPs(newVal);
        HistogramLengthPs = newVal;
    }

    /// <summary>
    /// Parses an SI-prefixed text into seconds and scales it to picoseconds, so a text read as 5e-8
    /// gives 50000. The correlator gets the clipped value while the bound property gets the parsed
    /// one, until the next render reads the correlator back. Negative or out-of-range results are
    /// held to the UInt32 range before Convert.ToUInt32 rounds; a non-string argument fails the cast.
    /// </summary>
    [RelayCommand]
    public void SetHistogramLength(object newText)
    {
        if (newText == null)
        {
            return;
        }
        
        var newHistogramLength = Convert.ToUInt32(Math.Clamp(SIPrefixUnitStringToDouble.ParseSIPrefixUnitStringToDouble((string)newText) * 1e12, 0, uint.MaxValue));
        _correlator.SetHistogramLengthPs(_clipHistogramLength(newHistogramLength));
        HistogramLengthPs = newHistogramLength;
    }
    
    /// <summary>
    /// The index is stored first because TimeBinningPicoseconds reads it to find the bin size
    /// passed to the correlator.
    /// </summary>
    public void SetTimeBinningSelectorIndex(int id)
    {
        TimeBinningSelectorIndex = id;
        _correlator.SetBinsize(TimeBinningPicoseconds);
    }

    /// <summary>
    /// Bin width in picoseconds for each selector index; any index outside 0 to 5 falls back to 100
    /// ps.
    /// </summary>
    public uint TimeBinningPicoseconds
    {
        get
        {
            switch (TimeBinningSelectorIndex)
            {
                case 0: return 1;
                case 1: return 5;
                case 2: return 10;
                case 3: return 25;
                case 4: return 50;
                case 5: return 100;
            }
            return 100;
        }
    }

    public void SetCorrelatorMode(Type newCorrelatorType)
    {
        _correlator.SetCorrelatorType(newCorrelatorType);
        CorrelatorType = newCorrelatorType;
    }

    /// <summary>
    /// Runs on every render: the queue-count texts are set directly, and the correlator's current
    /// settings are copied into the bound properties on the UI thread. The bound values therefore
    /// always end up showing what the correlator holds, whoever changed it.
    /// </summary>
    private void _updateCorrelatorUIValues()
    {
        DecodingEnqueued = ScientificNumberFormatter.FormatScientificNumber(_correlator.DecoderQueueCount, 1);
        CorrelationEnqueued = ScientificNumberFormatter.FormatScientificNumber(_correlator.CorrelatorQueueCount, 1);
        uint newColor = DravarioPalette.NeutralGrey;
        if (_correlator.IsOverflow)
        {
            newColor = DravarioPalette.RadicalRed;
        }
        
        // UI Thread for invoking necessary property notifications.
        Dispatcher.UIThread.Post(() =>
        {
            CorrelatorOverflowBrush = new SolidColorBrush(newColor);
            HistogramLengthPs = _correlator.HistogramLength;
            CorrelatorType = _correlator.CorrelatorType;
            TimeBinningSelectorIndex = _correlator.BinSizeIndex;
            StartChannel = _correlator.StartChannel;
            StopChannel = _correlator.StopChannel;
            _updateHistogramXConstraints();
        });
    }
    
    /// <summary>
    /// Keeps the URI text in step with the client's control URI. Assigning it also runs
    /// OnDeviceUriChanged, which writes the same URI back into both clients.
    /// </summary>
    private void _updateDeviceUriFromClient()
    {
        if (DeviceUri != _client.ControlClient.Uri.ToString())
        {
            DeviceUri = _client.ControlClient.Uri.ToString();
        }
    }

    /// <summary>
    /// Start and stop are always sent together, so the correlator gets the pair currently shown.
    /// </summary>
    public void SetStartChannel(int chan)
    {
        StartChannel = chan;
        _correlator.SetChannelParameters(StartChannel, StopChannel);
    }
    
    public void SetStopChannel(int chan)
    {
        StopChannel = chan;
        _correlator.SetChannelParameters(StartChannel, StopChannel);
    }
    
    /// <summary>
    /// Analyses a copy of the live histogram, so the analyzer sees stable data and zeroing bins
    /// never touches the correlator's array. The snapshot buffer is only reallocated when the
    /// histogram size changes. The X range is in ns, hence the 1e-9 factor.
    /// </summary>
    private void _updateFwhmAnalysis()
    {
        if (!EnableFwhmAnalysis)
        {
            FwhmAnalysis = new FwhmAnalysis();
            FwhmDump = "--";
            return;
        }

        uint[] hist = _correlator.Histogram1D.Value;
        int histLength = hist.Length;
        if (histLength == 0)
        {
            FwhmDump = "--";
            return;
        }

        if (_fwhmSnapshot == null || _fwhmSnapshot.Length != histLength)
        {
            _fwhmSnapshot = new uint[histLength];
        }
        Array.Copy(hist, _fwhmSnapshot, histLength);

        // Convert the X window to bin indices. Bin[i].X = (i + 0.5) * bin - histLength.
        double minS = CorrelatorHistXRange.Min * 1e-9;
        double maxS = CorrelatorHistXRange.Max * 1e-9;
        double bin = TimeBinningPicoseconds * 1e-12;
        double histLengthSec = _correlator.HistogramLength * 1e-12;
        // Inverts the bin-centre formula. With a 50 ns histogram, 100 ps bins and a view of -5 to
        // 5 ns, startIdx = floor(450 - 0.5) = 449 and endIdx = ceil(550 - 0.5) = 550. Both are
        // then clamped into the array bounds.
        int startIdx = (int)Math.Floor((minS + histLengthSec) / bin - 0.5);
        int endIdx = (int)Math.Ceiling((maxS + histLengthSec) / bin - 0.5);
        startIdx = Math.Max(0, Math.Min(histLength - 1, startIdx));
        endIdx = Math.Max(0, Math.Min(histLength - 1, endIdx));
        // Clamping can leave start above end when the view range is reversed.
        if (startIdx > endIdx)
        {
            FwhmDump = "Invalid range (Max < Min)";
            return;
        }
        // Zero out bins outside the window so they don't bias the fit.
        if (startIdx > 0) Array.Clear(_fwhmSnapshot, 0, startIdx);
        if (endIdx < histLength - 1)
        {
            Array.Clear(_fwhmSnapshot, endIdx + 1, histLength - 1 - endIdx);
        }

        FwhmAnalysis fwhm = FwhmAnalyzer.Analyze(_fwhmSnapshot, bin, histLengthSec);
        FwhmDump = fwhm.ToString();
        FwhmAnalysis = fwhm;
    }
    
    /// <summary>
    /// Maps the selector index to the value passed to ConfigureRolling; index 0 and any unknown
    /// index give 0.
    /// </summary>
    public int TemporalAccumulation
    {
        get
        {
            switch (TemporalAccumulationId)
            {
                case 0: return 0;
                case 1: return 100;
                case 2: return 500;
                case 3: return 1000;
                case 4: return 2000;
                case 5: return 5000;
                case 6: return 10000;
                case 7: return 20000;
                case 8: return 30000;
                case 9: return 60000;
            }
            return 0;
        }
    }
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TemporalAccumulation))]
    private int _temporalAccumulationId;
    /// <summary>
    /// Every selection change reconfigures the correlator's rolling accumulation, with a fixed
    /// window of 10 and 25 bins.
    /// </summary>
    partial void OnTemporalAccumulationIdChanged(int value)
    {
        _correlator.ConfigureRolling((uint)TemporalAccumulation, windowSeconds: 10, bins: 25);
    }
    
    [ObservableProperty] private bool _yloghistogramm;
    
    [ObservableProperty] private bool _ylogcps;

    /// <summary>
    /// Builds both plots. The rate plot keeps all samples but sizes its Y axis only from samples
    /// inside the visible X range. The correlation plot adds only points inside its visible X
    /// range. Both start from the 1e16/0 sentinels, so an empty view gets AutoCountYRange's default
    /// range.
    /// </summary>
    private void _triggerUiRender()
    {
        List<PlotItem> items = new List<PlotItem>();
        double localMin, localMax;
        localMin = 1e16;
        localMax = 0;
        for (int i = 0; i < 8; ++i)
        {
            // A channel missing from Channels yields null, and null == false is false, so it is
            // still plotted; only an explicit ShowCps of false hides it.
            if (Channels.FirstOrDefault(c => c.Id == i)?.ShowCps == false)
            {
                continue;
            }
            double val = 0;
            bool isbin = true;
            PlotItem pl = new PlotItem
            {
                Color = PlotPalette.Palette[i],
                Style = PlotItemStyle.Line,
                Points = new List<Point>(),
                Label = $"Channel {i + 1}"
            };
            double[] data = _status.RingBuffer[i].RetrieveData();
            for (int j = 0; j < _status.RingBuffer[i].Length; j++)
            {
                val = data[j];
                if (val > 0) isbin = false;
                // Places samples 25 per X unit, ending at 0: j = 0 maps to -60 and j = 1475 maps
                // to -1.
                double xStart = j / 25d - 60d;
                if (Ylogcps)
                {
                    pl.Points.Add(new Point(xStart, val+1)); // offset to avoid log(0) or log of negative for better visualisation
                }
                else
                {
                    pl.Points.Add(new Point(xStart, val));
                }

                if (xStart > HistXRange.Min && xStart < HistXRange.Max)
                {
                    // The range uses the raw value rather than the +1 shifted one; in log mode
                    // AutoCountYRange starts at 1 regardless.
                    localMin = Math.Min(localMin, data[j]);
                    localMax = Math.Max(localMax, data[j]);
                }
            }
            // Channels whose samples are all zero or below are left out of the plot entirely.
            if(!isbin)
                items.Add(pl);
        }
        // Render data to surface plot
        PlotItems = items;
        // Frame the counts around the values within the visible X range.
        HistYRange = AutoCountYRange(localMin, localMax, Ylogcps);

        // Correlator values and the URI are refreshed between the two plots, so this render's
        // CorrelatorHistXRange may be replaced only after the correlation plot below has read it.
        _updateCorrelatorUIValues();
        _updateDeviceUriFromClient();

        items = new List<PlotItem>();
        localMin = 1e16;
        localMax = 0;
        
        // Plot Histograms
        PlotItem correlation = new PlotItem
        {
            Color = "#FFFF0000",  // Red
            Style = PlotItemStyle.Line,
            Points = new List<Point>(),
            Label = "Correlation"
        };
        uint[] correlatorData = _correlator.Histogram1D.Value;
        double[] correlatorXaxis = _correlator.XAxis;
        
        for (int j = 0; j < correlatorData.Length; j++)
        {
            if (correlatorXaxis[j] > CorrelatorHistXRange.Min && correlatorXaxis[j] < CorrelatorHistXRange.Max)
            {
                // The 0.1 shift keeps empty bins drawable on a log axis; localMin and localMax
                // still use the unshifted counts.
                if(Yloghistogramm)
                    correlation.Points.Add(new Point(correlatorXaxis[j], correlatorData[j]+0.1)); // Add Point
                else 
                    correlation.Points.Add(new Point(correlatorXaxis[j], correlatorData[j])); // Add Point
                localMin = Math.Min(localMin, correlatorData[j]);
                localMax = Math.Max(localMax, correlatorData[j]);
            }
        }
        items.Add(correlation);

        // Uses FwhmAnalysis from the most recent _updateFwhmAnalysis, which ClientOnStatusReceived
        // runs just before this method, so the line matches this tick's data.
        if (EnableFwhmAnalysis)
        {
            // FWHM line: shift the bin-center rising/falling positions outward
            // by half a bin so the line spans from bin edge to bin edge.
            double fwhmXLeftNs = (FwhmAnalysis.RisingTime - 0.5 * TimeBinningPicoseconds * 1e-12) * 1e9;
            double fwhmXRightNs = (FwhmAnalysis.FallingTime + 0.5 * TimeBinningPicoseconds * 1e-12) * 1e9;
            // Level at half maximum, raised by the same 0.1 as the points in log mode.
            double fwhmValue = FwhmAnalysis.HalfMax;
            if (Yloghistogramm) fwhmValue += 0.1;
            PlotItem fwhmItem = new PlotItem
            {
                Color = "#FF20E665",  // Green for the FWHM level
                Style = PlotItemStyle.Trend,
                StrokeWidth = 2.0,
                Points = new List<Point>
                {
                    new Point(fwhmXLeftNs, fwhmValue),
                    new Point(fwhmXRightNs, fwhmValue),
                },
                Label = $"FWHM: {FwhmAnalysis.TotalFwhm * 1e12:0.##} ps",
            };
            items.Add(fwhmItem);
        }

        CorrelatorPlotItems = items;
        CorrelatorHistYRange = AutoCountYRange(localMin, localMax, Yloghistogramm);

        // Recorder overflow indicator.
        uint newRecorderOverflowColor = DravarioPalette.NeutralGrey;
        if (_state.RecorderOverflow)
        {
            newRecorderOverflowColor = DravarioPalette.RadicalRed;
        }
        Dispatcher.UIThread.Post(() => RecorderOverflowBrush = new SolidColorBrush(newRecorderOverflowColor));
        // Restarting here starts the 33 ms throttle window checked in ClientOnStatusReceived.
        _renderSw.Restart();
    }
    
    // Multithread Render timer
    private readonly Stopwatch _renderSw;

    /*
     * Spawn Settings Window
     */
    private ChannelSettings _channelSettingsWindow = null;
    /// <summary>
    /// Allows one settings window at a time: a second call only activates it, and the Closed
    /// handler clears the field so the next call creates a new one. The two methods below follow
    /// the same pattern.
    /// </summary>
    [RelayCommand]
    public void OpenChannelDetails()
    {
        if(_channelSettingsWindow == null)
        {
            _channelSettingsWindow = new ChannelSettings();
            _channelSettingsWindow.Closed += (_, _) =>
            {
                _channelSettingsWindow = null;
            };
            _channelSettingsWindow.Show();
        }
        else 
        {
            _channelSettingsWindow.Activate();
        }
    }
    
    /*
     * Spawn MainSettings Window
     */
    private MainSettingsWindow _mainSettingsWindow = null;
    [RelayCommand]
    public void OpenMainSettingsDetails()
    {
        if(_mainSettingsWindow == null)
        {
            _mainSettingsWindow = new MainSettingsWindow();
            _mainSettingsWindow.Closed += (_, _) =>
            {
                _mainSettingsWindow = null;
            };
            _mainSettingsWindow.Show();
        }
        else 
        {
            _mainSettingsWindow?.Activate();
        }
    }

    /*
     * Spawn Online-Histogramming save statistics Window
     */
    private OnlineHistogrammingStatsWindow _statsWindow = null;
    [RelayCommand]
    public void OpenOnlineHistogrammingStats()
    {
        if(_statsWindow == null)
        {
            _statsWindow = new OnlineHistogrammingStatsWindow();
            _statsWindow.Closed += (_, _) =>
            {
                _statsWindow = null;
            };
            _statsWindow.Show();
        }
        else
        {
            _statsWindow.Activate();
        }
    }

    /// <summary>Close every child window this view-model opened.</summary>
    public void CloseAllChildWindow()
    {
        _channelSettingsWindow?.Close();
        _mainSettingsWindow?.Close();
        _statsWindow?.Close();
    }

    /*
     * Actions
     */
    public MainViewModel()
    {
        // Sets every count-rate text to zero before any device state has been received.
        for (int i = 0; i < Cps.Count; i++)
        {
            Cps[i] = "0.00";
        }
        _status = new LINTagV1OnlineStatus();
        _correlator = Ioc.Default.GetRequiredService<LINTagV1OnlineCorrelator>();
        Channels = new ObservableCollection<ChannelSettingsModel>();
        for (int i = 0; i < 8; ++i)
        {
            Channels.Add(new ChannelSettingsModel((i+1).ToString(), i));
        }
        
        // The client must be assigned before DeviceUri is set below, because the URI change
        // handler writes to the client.
        _client = (Client)Ioc.Default.GetRequiredService<IClient>();
        _config = Ioc.Default.GetRequiredService<LinTagCaptureConfiguration>();
        
        // Handlers run in subscription order, so ClientOnStatusReceived renders before
        // _status.PushStatus stores the same state; each render shows the rate buffers as of the
        // previous state.
        _client.StateReceived += ClientOnStatusReceived;
        _client.StateReceived += _status.PushStatus;
        _client.DataReceived += ClientOnDataReceived;
        _client.ClientConnected += ClientOnClientConnected;

        _state = Ioc.Default.GetRequiredService<LINTagState>();

        // Defaults to device URI from the configuration
        DeviceUri = _config.defaultDeviceUri;
        DeviceState = TdcDeviceState.Connecting;
        Uri deviceUri = new Uri(DeviceUri);
        _client.ControlClient.Uri = deviceUri;
        _client.DataClient.Uri = deviceUri;
        
        ResidualPlotContainer.GenerateRandomData(0, 4096, 1024); // (start, end, size)
        
        PlotItems = new List<PlotItem>();
        CorrelatorPlotItems = new List<PlotItem>();
        // The stopwatch must exist before _triggerUiRender, which restarts it, and before any
        // state event reaches ClientOnStatusReceived.
        _renderSw = new Stopwatch();
        _renderSw.Start();
        _triggerUiRender();
        
        // Builds one Settings message from eight configuration entries per array, so each array
        // needs at least eight elements. Supress holds rising edges at 0 to 7 and falling edges at
        // 8 to 15, stored as the inverse of the enable flags.
        Settings mySettings = new Settings();
        for (uint i = 0; i < 8; ++i)
        {
            mySettings.ThresholdV[i] = _config.initialThresholds[i];
            mySettings.NimNttl[i] = _config.initialFiftyOhmTermination[i];
            mySettings.Supress[i] = !_config.initialRisingSlopes[i];
            mySettings.Supress[i + 8] = !_config.initialFallingSlopes[i];
            mySettings.Divider[i] = _config.initialDivider[i];
            mySettings.Offset[i] = _config.initialOffsetNs[i];
            mySettings.DeadTimePs[i] = _config.initialDeadtimePs[i];
            mySettings.ProlongedDeadTime[i] = _config.initialProlongedDeadtime[i];
            mySettings.StaticCalibration[i] = _config.initialStaticCalibration[i];
        }
        _client.Update(mySettings);
        
        // The channels are set on the properties first so that SetChannelParameters gets the
        // configured pair.
        StartChannel = _config.initialStartChannel;
        StopChannel = _config.initialStopChannel;
        IsCorrelating = _config.initialIsCorrelating;
        _correlator.SetChannelParameters(StartChannel, StopChannel);
    }

    private void ClientOnDataReceived(object sender, DataPack e)
    {
    }

    /// <summary>
    /// A non-null URI means the client connected; null resets the display to the connecting state.
    /// </summary>
    private void ClientOnClientConnected(object sender, Uri e)
    {
        if (e != null)
        {
            DeviceState = TdcDeviceState.Online;
        }
        else
        {
            disconnect();
        }
    }

    /// <summary>
    /// Sets the clock source of the device.
    /// </summary>
    /// <param name="index">Clock state index 0 -- UnLocked. 1 -- Locked to 10MHz</param>
    public void UpdateClockSource(int index)
    {
        // Clamps the index to 0 or 1 before it is cast to ClockConfig, e.g. 5 becomes 1 and -2
        // becomes 0.
        index = Math.Max(0, index);
        index = Math.Min(1, index);
        _client.Update(new Settings(){ClockConfig = (ClockConfig)index});
    }

    partial void OnDeviceUriChanged(string value)
    {
        // Runs on every change of the text; a value that cannot be parsed as a URI throws
        // UriFormatException.
        _client.ControlClient.Uri = new Uri(DeviceUri);
        _client.DataClient.Uri = new Uri(DeviceUri);
    }
    
    partial void OnIsCorrelatingChanged(bool value)
    {
        _correlator.SetIsOnline(value);
    }

    /// <summary>
    /// The texts are updated on every state. Rates are shown in thousands with two decimals, e.g.
    /// 12345 becomes "12.35". The clock, FWHM and plot refresh run at most once per 33 ms.
    /// </summary>
    private void ClientOnStatusReceived(object sender, State e)
    {
        LastDeviceState = e;
        DeviceStatus = e;
        DeviceSerial = $"Serial: {e.Profile.SerialNumber}";
        DeviceTemp = $"FPGA Temperature: {e.Telemetry.FpgaTemperature:0.00} °C";
        string[] res = new string[8];
        for (uint i=0; i<Cps.Count; i++)
        {
            double val = e.Telemetry.Cps[i] / 1.0e3;
            string newEntry = $"{val:0.00}";
            res[i] = newEntry;
        }
        Cps = new ObservableCollection<string>(res);
        
        // Push to UI every 33ms
        if (_renderSw.ElapsedMilliseconds < 33)
        {
            return;
        }
        TdcFrequency = $"{e.Telemetry.ClockFrequency:0.00} MHz";
        var curClockState = e.Telemetry.ClockConfig;
        ClockSourceSelection = (int) curClockState;
        _updateFwhmAnalysis();
        _triggerUiRender();
    }

    /// <summary>
    /// Goes back to Connecting rather than Offline, and blanks the serial, temperature and rate
    /// texts.
    /// </summary>
    private void disconnect()
    {
        DeviceState = TdcDeviceState.Connecting;
        DeviceSerial = "Serial: --";
        DeviceTemp = "FPGA Temperature: --";
        string[] res = new string[8];
        for (int i=0; i<Cps.Count; i++)
        {
            res[i] = "0.00";
        }
        Cps = new ObservableCollection<string>(res);
    }
    
    [RelayCommand]
    public async Task Browse_Clicked()
    {
        IStorageFile result = await GetPath();
        if (result == null)
        {
            return;
        }
        string ss = result.Path.LocalPath;
        ss = Path.ChangeExtension(ss, null);
        ss = Path.ChangeExtension(ss, ".histogram");
        HistogramFilePath = ss;
    }

    [RelayCommand]
    /// <summary>
    /// Save the current histogram -- START ONLY.
    /// </summary>
    public void SaveHistogram()
    {
        // Does nothing until a histogram path has been chosen. The file holds the bin counts
        // joined by ";" and a newline, with no separator after the last bin: counts 3, 0, 7 give
        // "3;\n0;\n7".
        if (string.IsNullOrEmpty(HistogramFilePath)) return;
        if (File.Exists(HistogramFilePath))
        {
            File.Delete(HistogramFilePath);
        }
        using(var fileStream = new StreamWriter(HistogramFilePath))
        {
            fileStream.Write(string.Join(";\n", _correlator.Histogram1D.Value));
        }
    }

    public async Task<IStorageFile> GetPath()
    {
        // Needs the classic desktop lifetime with a main window; the null-forgiving operator turns
        // its absence into an exception.
        Window window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        FilePickerSaveOptions saveOptions = new FilePickerSaveOptions
        {
            DefaultExtension = "photons",
        };
        return await window!.StorageProvider.SaveFilePickerAsync(saveOptions);
    }

    /// <summary>
    /// Reverses the constructor's mapping: Hiz becomes the inverted fifty-ohm flag and the enable
    /// flags are stored directly. At most eight channels are copied, to match the configuration
    /// arrays.
    /// </summary>
    public void MirrorStateToConfig()
    {
        _config.defaultDeviceUri = DeviceUri;
        _config.initialStartChannel = StartChannel;
        _config.initialStopChannel = StopChannel;
        _config.initialIsCorrelating = IsCorrelating;
        int length = Channels.Count > 8 ? 8 : Channels.Count;
        for (int i = 0; i < length; i++)
        {
            var ch = Channels[i];
            _config.initialThresholds[i] = (float)ch.ThresholdValue;
            _config.initialFiftyOhmTermination[i] = !ch.Hiz;
            _config.initialRisingSlopes[i] = ch.EnableRising;
            _config.initialFallingSlopes[i] = ch.EnableFalling;
            _config.initialDivider[i] = (uint)ch.Divider;
            _config.initialOffsetNs[i] = (float)ch.OffsetNs;
            _config.initialDeadtimePs[i] = ch.DeadtimePs;
            _config.initialProlongedDeadtime[i] = ch.ProlongedDeadtime;
            _config.initialStaticCalibration[i] = ch.StaticCalibration;
        }
    }
    
    /// <summary>
    /// Increments the stop offset by 1000 (1 ns).
    /// </summary>
    [RelayCommand]
    public void IncrementStopOffsetPs()
    {
        const int changeDelta = 1000;
        AddStopOffset(changeDelta);
    }
    
    /// <summary>
    /// Decrements the stop offset by 1000 (1 ns).
    /// </summary>
    [RelayCommand]
    public void DecrementStopOffsetPs()
    {
        const int changeDelta = -1000;
        AddStopOffset(changeDelta);
    }

    /// <summary>
    /// Adds a controlled offset to the stop offset parameter.
    /// </summary>
    /// <param name="delta">Offset which to add.</param>
    private void AddStopOffset(int delta)
    {
        _correlator.StopOffsetPs += delta;
        StopOffsetPsText = _correlator.StopOffsetPs.ToString();
    }
    
    /// <summary>
    /// Assigns the stop offset parameter to a specified value.
    /// </summary>
    /// <param name="newText">Value to set stop offset parameter to.</param>
    [RelayCommand]
    public void SetStopOffsetPs(object newText)
    {
        if (newText == null) return;
        if (newText is string strVal)
        {
            // Remove any non-numeric characters except for the negative sign.
            bool isNegative = false;
            StringBuilder cleanedVal = new StringBuilder(strVal.Length);
            foreach (char c in strVal)
            {
                if (c >= '0' && c <= '9') cleanedVal.Append(c);
                if (c == '-') isNegative = true;
            }
            if (int.TryParse(cleanedVal.ToString(), out int parsedValue))
            {
                if (isNegative) parsedValue = -parsedValue;
                StopOffsetPsText = parsedValue.ToString();
                _correlator.StopOffsetPs = parsedValue;
            }
        }
    }
    
    [ObservableProperty] private ObservableCollection<string> _cps = new(new string[8]);
    [ObservableProperty] private ObservableCollection<ChannelSettingsModel> _channels;
    [ObservableProperty] private int _startChannel;
    [ObservableProperty] private int _stopChannel;
    [ObservableProperty] private string _stopOffsetPsText;
    
    /// <summary>
    /// These read the configuration on each access, so later changes to it show up the next time
    /// the binding reads them.
    /// </summary>
    public bool ShowUrlSection => _config.showUrlSection;
    public bool ShowCorrelatorSavingSection => _config.showCorrelatorSavingSection;
    public string DefaultDeviceUri => _config.defaultDeviceUri;
}

/*
 * Mirrors one channel of a tagging device into bindable properties and turns user commands into
 * settings updates sent through the client. Device state comes in on the client event, is posted
 * to the UI thread, stored as the last state and copied into the properties by indexing each
 * settings list with the channel id. Most toggle commands clone the last reported settings and
 * flip one entry. Step and set commands build a fresh Settings holding only the changed entry and
 * update the local property at once, without waiting for the device to report it back.
 */
using System.ComponentModel.DataAnnotations;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Dravario.DAQ.LINTagV1;
using Dravario.Proto.DAQ.LINTagV1;
using Dravario.UI.Formatters;
using Dravario.UI.Parsers;
using Client = Dravario.DAQ.LINTagV1.Client;
using Settings = Dravario.Proto.DAQ.LINTagV1.Settings;
using State = Dravario.Proto.DAQ.LINTagV1.State;

namespace LINTag_Capture.ViewModels;

public partial class ChannelSettingsModel : ObservableObject
{
    /// <summary>
    /// Resolved from the IoC container and cast to the concrete Client, so a different IClient
    /// registration makes the constructor throw.
    /// </summary>
    private Client _client;
    /// <summary>
    /// Step in volts used by Raise and Lower.
    /// </summary>
    private float _levelDeltaSmall = 0.01f;

    /// <summary>
    /// Starts empty, so Settings stays null until the first state arrives and the toggle commands
    /// send nothing until then.
    /// </summary>
    private State _lastState = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameString)), NotifyPropertyChangedFor(nameof(LongNameString))]
    private string _name;
    [ObservableProperty]
    private int _id;
    [ObservableProperty]
    private bool _hiz;
    [ObservableProperty]
    private bool _active;
    [ObservableProperty]
    private bool _showCps;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ThresholdString))]
    private double _thresholdValue;
    [ObservableProperty]
    private bool _enableRising;
    [ObservableProperty]
    private bool _enableFalling;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OffsetString))]
    private double _offsetNs;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DeadtimeString))]
    private uint _deadtimePs;
    [ObservableProperty]
    private bool _prolongedDeadtime;
    [ObservableProperty]
    private int _divider;
    [ObservableProperty]
    private bool _staticCalibration;
    [ObservableProperty]
    private bool _gateAvailable;
    [ObservableProperty]
    private bool _gateReference;

    public ChannelSettingsModel(string name, int id)
    {
        // GetRequiredService throws if no IClient is registered.
        _client = (Client)Ioc.Default.GetRequiredService<IClient>();

        Name = name;
        Id = id;
        ThresholdValue = -0.3;
        // Every channel model subscribes to the same event and picks out its own entries by Id.
        _client.StateReceived += ClientOnStatusReceived;

        Hiz = false;
        ShowCps = true;
    }

    private void ClientOnStatusReceived(object sender, Dravario.Proto.DAQ.LINTagV1.State e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A null state is dropped on the UI thread before any property is touched.
            if(e == default)
                return;
            ClientOnStatusReceivedImpl(e);
        });
    }

    private void ClientOnStatusReceivedImpl(Dravario.Proto.DAQ.LINTagV1.State e)
    {
        _lastState = e;

        ThresholdValue = e.Settings.ThresholdV[(uint)Id];
        // Hiz is the inverse of the device flag: a true NimNttl entry shows as not Hiz.
        Hiz = !e.Settings.NimNttl[(uint)Id];
        EnableRising = !e.Settings.Supress[(uint)Id];
        // Falling-edge entries sit 8 slots after the rising ones, so channel 2 uses index 2 for
        // rising and index 10 for falling.
        EnableFalling = !e.Settings.Supress[(uint)Id + 8];
        OffsetNs = e.Settings.Offset[(uint)Id];
        DeadtimePs = e.Settings.DeadTimePs[(uint)Id];
        ProlongedDeadtime = e.Settings.ProlongedDeadTime[(uint)Id];
        // Setting Divider runs OnDividerChanged, so a reported divider in 1..32 that differs from
        // the current value is sent straight back to the device as an update.
        Divider = (int)e.Settings.Divider[(uint)Id];
        StaticCalibration = e.Settings.StaticCalibration[(uint)Id];
        var gate = e.Settings.Gate;
        GateAvailable = gate != null;
        // Without a gate, GateReference keeps its previous value.
        if (gate != null)
            GateReference = (gate.Mask & GateBits) == GateBits;
    }

    public string NameString => $"Ch. {Name}";
    public string LongNameString => $"Channel {Name}";

    public string ThresholdString => TypeDoubleSIUnitFormatter.FormatDoubleToSiUnit(ThresholdValue, "V", "", 2);
    /// <summary>
    /// The stored offset is scaled by 1e-12 to seconds, so the 1000 step in IncreaseOffset shows as
    /// 1e-9 s.
    /// </summary>
    public string OffsetString => TypeDoubleSIUnitFormatter.FormatDoubleToSiUnit(OffsetNs * 1e-12d, "s", "n", 3);
    public string DeadtimeString => TypeDoubleSIUnitFormatter.FormatDoubleToSiUnit(DeadtimePs * 1e-12d, "s", "p", 0);

    [RelayCommand]
    public void ToggleHizChannel()
    {
        // Starts from the last reported settings and flips only this channel's entry, so every
        // other field is sent back as the device reported it. Before the first state nothing is sent.
        var settings = _lastState.Settings?.Clone();
        if (settings == null)
            return;
        settings.NimNttl[(uint)Id] = !settings.NimNttl[(uint)Id];
        _client.Update(settings);
    }

    [RelayCommand]
    public void ToggleEnableRising()
    {
        var settings = _lastState.Settings?.Clone();
        if (settings == null)
            return;
        settings.Supress[(uint)Id] = !settings.Supress[(uint)Id];
        _client.Update(settings);
    }

    [RelayCommand]
    public void ToggleEnableFalling()
    {
        var settings = _lastState.Settings?.Clone();
        if (settings == null)
            return;
        settings.Supress[(uint)Id + 8] = !settings.Supress[(uint)Id + 8];
        _client.Update(settings);
    }

    [RelayCommand]
    public void Raise()
    {
        // The new Settings carries only this channel's threshold entry.
        var settings = new Settings();
        var newLevel = ThresholdValue + _levelDeltaSmall;
        // The threshold range is -2 to 2.5 V. A step past either end is ignored silently.
        if (newLevel > 2.5)
            return;
        ThresholdValue = newLevel;
        settings.ThresholdV[(uint)Id] = (float)newLevel;
        _client.Update(settings);
    }

    [RelayCommand]
    public void Lower()
    {
        var settings = new Settings();
        var newLevel = ThresholdValue - _levelDeltaSmall;
        if (newLevel < -2)
            return;
        ThresholdValue = newLevel;
        settings.ThresholdV[(uint)Id] = (float)newLevel;
        _client.Update(settings);
    }

    [RelayCommand]
    public void SetNewVoltage(object obj)
    {
        // Non-string parameters are ignored.
        if (obj is not string s)
            return;
        var newVoltage = s.ParseSIPrefixUnitStringToDouble();
        // Out-of-range input throws before the property changes or anything is sent.
        if (newVoltage is < -2 or > 2.5)
            throw new ValidationException();

        ThresholdValue = newVoltage;
        var settings = new Settings();
        settings.ThresholdV[(uint)Id] = (float)newVoltage;
        _client.Update(settings);
    }

    [RelayCommand]
    public void IncreaseOffset()
    {
        var settings = new Settings();
        var newOffset = OffsetNs + 1000;
        if (newOffset > 100000)
            return;
        OffsetNs = newOffset;
        settings.Offset[(uint)Id] = (float)newOffset;
        _client.Update(settings);
    }

    [RelayCommand]
    public void DecreaseOffset()
    {
        var settings = new Settings();
        var newOffset = OffsetNs - 1000;
        if (newOffset < -100000)
            return;
        OffsetNs = newOffset;
        settings.Offset[(uint)Id] = (float)newOffset;
        _client.Update(settings);
    }

    [RelayCommand]
    public void SetNewOffset(object obj)
    {
        if (obj is not string s)
            return;
        var newOffset = s.ParseSIPrefixUnitStringToDouble();
        // The parsed value in seconds is scaled by 1e12 into the stored units. For example, 5e-9 s
        // becomes 5000, which is within the ±100000 limit.
        newOffset *= 1e12;
        if (newOffset is < -100000 or > 100000)
            throw new ValidationException();

        OffsetNs = newOffset;
        var settings = new Settings();
        settings.Offset[(uint)Id] = (float)newOffset;
        _client.Update(settings);
    }

    [RelayCommand]
    public void IncreaseDeadtime()
    {
        var settings = new Settings();
        // This uses uint arithmetic. 99950 plus 100 gives 100050, which exceeds the limit, so the
        // step is skipped.
        var newDeadtime = DeadtimePs + 100;
        if (newDeadtime > 100000)
            return;
        DeadtimePs = newDeadtime;
        settings.DeadTimePs[(uint)Id] = newDeadtime;
        _client.Update(settings);
    }

    [RelayCommand]
    public void DecreaseDeadtime()
    {
        var settings = new Settings();
        // This clamps at zero instead of wrapping the unsigned value. For example, 50 becomes 0.
        var newDeadtime = DeadtimePs >= 100 ? DeadtimePs - 100 : 0;
        DeadtimePs = newDeadtime;
        settings.DeadTimePs[(uint)Id] = newDeadtime;
        _client.Update(settings);
    }

    [RelayCommand]
    public void SetNewDeadtime(object obj)
    {
        if (obj is not string s)
            return;
        // The value is converted to uint before the range check. For example, 2e-9 s becomes 2000.
        var newDeadtime = (uint)(s.ParseSIPrefixUnitStringToDouble() * 1e12);
        if (newDeadtime > 100000)
            throw new ValidationException();

        DeadtimePs = newDeadtime;
        var settings = new Settings();
        settings.DeadTimePs[(uint)Id] = newDeadtime;
        _client.Update(settings);
    }

    [RelayCommand]
    public void ToggleProlongedDeadtime()
    {
        var settings = _lastState.Settings?.Clone();
        if (settings == null)
            return;
        settings.ProlongedDeadTime[(uint)Id] = !settings.ProlongedDeadTime[(uint)Id];
        _client.Update(settings);
    }

    /// <summary>
    /// This mask holds the channel's rising and falling bits. For Id 3, bits 3 and 11 are set,
    /// giving 8 + 2048 = 2056.
    /// </summary>
    private uint GateBits => (1u << Id) | (1u << (Id + 8));

    [RelayCommand]
    public void ToggleGateReference()
    {
        var gate = _lastState.Settings?.Gate?.Clone();
        if (gate == null)
            return;
        // The channel counts as a reference only when both of its bits are set. The toggle then
        // clears both bits or sets both.
        var currentValue = (gate.Mask & GateBits) == GateBits;
        gate.Mask = currentValue ? gate.Mask & ~GateBits : gate.Mask | GateBits;
        // Only the gate is sent, leaving the other settings out of this update.
        _client.Update(new Settings{ Gate = gate });
    }

    [RelayCommand]
    public void ToggleStaticCalibration()
    {
        var settings = _lastState.Settings?.Clone();
        if (settings == null)
            return;
        settings.StaticCalibration[(uint)Id] = !settings.StaticCalibration[(uint)Id];
        _client.Update(settings);
    }

    partial void OnDividerChanged(int value)
    {
        // Values outside 1..32 stay in the property but are not sent.
        if(value is < 1 or > 32)
            return;
        var settings = new Settings();
        settings.Divider[(uint)Id] = (uint)value;
        _client.Update(settings);
    }
}

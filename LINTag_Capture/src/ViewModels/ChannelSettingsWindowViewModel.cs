/*
 * View model for a channel settings window. It takes the shared client from the IoC container and
 * follows connection events to decide whether TDC settings are enabled. It also builds eight
 * channel rows. Gate settings from incoming device state are copied into bindable properties, and
 * user edits go back through the client as a changed copy of the last received gate.
 */
using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Dravario.DAQ.Enums;
using Dravario.DAQ.LINTagV1;
using Grpc.Core;
using Dravario.Proto.DAQ.LINTagV1;

namespace LINTag_Capture.ViewModels;

/// <summary>
/// Class representing view model for channel settings window
/// </summary>
public partial class ChannelSettingsWindowViewModel : ViewModelBase
{
    [ObservableProperty, NotNull]
    private ObservableCollection<ChannelSettingsModel>? _channels;

    private readonly Dravario.DAQ.LINTagV1.Client _client;
    /// <summary>
    /// Stays null until a state with a gate arrives, and while null no gate edit is sent.
    /// </summary>
    private Dravario.Proto.DAQ.LINTagV1.Gate? _lastGate;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EnableTdcSettings))]
    private TdcDeviceState _deviceState = TdcDeviceState.Available;

    [ObservableProperty] private bool _gateAvailable;
    [ObservableProperty] private bool _gateEnable;
    [ObservableProperty] private int _gateEpochsBefore;
    [ObservableProperty] private int _gateEpochsAfter;

    public bool EnableTdcSettings => DeviceState == TdcDeviceState.Connected;

    public ChannelSettingsWindowViewModel()
    {
        // The cast needs the registered IClient to be this concrete Client type.
        _client = (Dravario.DAQ.LINTagV1.Client)Ioc.Default.GetRequiredService<IClient>();
        _client.ClientConnected += ClientOnClientConnected;
        _client.StateReceived += ClientOnStateReceived;

        if (_client.ControlConnected)
        {
            DeviceState = TdcDeviceState.Connected;
        }

        Channels = [];

        for (var c = 0; c < 8; ++c)
        {
            // Labels are 1-based and indices 0-based, so c = 0 gives label "1" with index 0.
            Channels.Add(new((c + 1).ToString(), c));
        }
    }

    /// <summary>
    /// A non-null Uri means connected, and null returns the state to Available.
    /// </summary>
    private void ClientOnClientConnected(object? sender, Uri? e)
    {
        if (e is not null)
        {
            DeviceState = TdcDeviceState.Connected;
        }
        else
        {
            DeviceState = TdcDeviceState.Available;
        }
    }

    private void ClientOnStateReceived(object? sender, Dravario.Proto.DAQ.LINTagV1.State e)
    {
        // _lastGate is set before the properties, so their change handlers build a clone equal to
        // it and send nothing back.
        Dispatcher.UIThread.Post(() =>
        {
            var gate = e.Settings?.Gate;
            _lastGate = gate;
            GateAvailable = gate is not null;
            if (gate is null) return;
            GateEnable = gate.Enable;
            GateEpochsBefore = (int)gate.EpochsBefore;
            GateEpochsAfter = (int)gate.EpochsAfter;
        });
    }

    private void SendGate(System.Action<Dravario.Proto.DAQ.LINTagV1.Gate> mutate)
    {
        if (_lastGate is null) return;
        var clone = _lastGate.Clone();
        mutate(clone);
        // Skips updates that change nothing, such as echoes of received values.
        if (clone.Equals(_lastGate)) return;
        _client.Update(new Dravario.Proto.DAQ.LINTagV1.Settings(){Gate = clone});
    }

    [RelayCommand]
    public void ToggleGateEnable()
    {
        SendGate(g => { g.Enable = !g.Enable; });
    }

    partial void OnGateEpochsBeforeChanged(int value)
    {
        // Values outside 0 to 16 stay in the property but are never sent.
        if (value < 0 || value > 16) return;
        SendGate(g => { g.EpochsBefore = (uint)value; });
    }

    partial void OnGateEpochsAfterChanged(int value)
    {
        if (value < 0 || value > 16) return;
        SendGate(g => { g.EpochsAfter = (uint)value; });
    }
}

/*
 * Keeps the settings view's TDC frequency text and clock-source index in step with state reports
 * from the LINTag client, and sends a new clock configuration when the user picks one. Both
 * directions map Internal, External and Bypass to indexes 0, 1 and 2.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dravario.Base;
using Dravario.DAQ.LINTagV1;
using Dravario.Proto.DAQ.LINTagV1;
using System;

namespace LINTag_Capture.ViewModels;

public partial class MainSettingsViewModel : ViewModelBase
{
    private Dravario.DAQ.LINTagV1.Client _client;

    [ObservableProperty]
    private int _clockSourceSelection;

    public string BuildVersion
    {
        get => BuildInfo.Version;
    }

    public string BuildBranch
    {
        get => BuildInfo.Branch;
    }

    public string BuildHash
    {
        get => BuildInfo.Hash;
    }

    public string BuildTime
    {
        get => BuildInfo.Time;
    }

    [ObservableProperty]
    private string _tdcFrequency = "--";

    public MainSettingsViewModel()
    {
        // The cast throws if the registered IClient is not the concrete Client.
        _client = ( Client ) Ioc.Default.GetRequiredService<IClient>();
        _client.StateReceived += ClientOnStatusReceived;
    }

    private void ClientOnStatusReceived( object? sender, Dravario.Proto.DAQ.LINTagV1.State e )
    {
        // The bound properties are set on the UI thread, whichever thread raised the event.
        Dispatcher.UIThread.Post( () =>
        {
            // A clock frequency of 125.5 shows as "125.50 MHz".
            TdcFrequency = $"{e.Telemetry.ClockFrequency:0.00} MHz";
            // Unknown configs fall back to index 0, so the view shows Internal.
            ClockSourceSelection = e.Telemetry.ClockConfig switch
            {
                ClockConfig.Internal => 0,
                ClockConfig.External => 1,
                ClockConfig.Bypass => 2,
                _ => 0
            };
        } );
    }

    public void UpdateClockSource( int index )
    {
        // Out-of-range indexes such as -1 or 3 send Internal.
        var config = index switch
        {
            0 => ClockConfig.Internal,
            1 => ClockConfig.External,
            2 => ClockConfig.Bypass,
            _ => ClockConfig.Internal
        };

        // The sent Settings message sets only ClockConfig.
        _client.Update( new Settings
        {
            ClockConfig = config
        } );
    }
}

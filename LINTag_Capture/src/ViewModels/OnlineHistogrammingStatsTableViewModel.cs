/*
 * Shows the online correlator's status as a two-column table of named text rows that the UI binds
 * to. The constructor gets the correlator from the Ioc container, seeds each row once in display
 * order, indexes it by key, then starts a 250 ms dispatcher timer and fills the table at once.
 * Each refresh reads the correlator's Status snapshot and overwrites row values by key.
 * AutoRefresh only gates the timer, while RefreshNowCommand refreshes regardless.
 */
using System.Diagnostics;
using Avalonia.Threading;
using LINTag_Capture.ViewModels;
using Dravario.DAQ.OnlineHistogramming;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;

namespace LINTag_Capture.ViewModels;

public partial class OnlineHistogrammingStatsTableViewModel : ViewModelBase
{
    private readonly LINTagV1OnlineCorrelator _correlator;
    private readonly DispatcherTimer _timer;

    public IRelayCommand RefreshNowCommand { get; }

    // --- rows shown in the table ---
    public ObservableCollection<StatRow> Rows { get; } = new();

    // --- UI options ---
    [ObservableProperty] private bool _autoRefresh = true;
    [ObservableProperty] private string _refreshInfo = "Refreshing…";

    // --- internal bookkeeping ---
    private readonly Dictionary<string, StatRow> _rowMap = new();
    /// <summary>
    /// Started when the view model is built, so Uptime counts from then and not from when the
    /// correlator started.
    /// </summary>
    private readonly Stopwatch _uptime = Stopwatch.StartNew();

    public OnlineHistogrammingStatsTableViewModel ()
    {
        // GetRequiredService throws if no correlator is registered, so the container must be set
        // up before this view model is created.
        _correlator = Ioc.Default.GetRequiredService<LINTagV1OnlineCorrelator>();
        RefreshNowCommand = new RelayCommand( RefreshNow );

        // seed rows in the desired order
        AddRow( "Uptime", "--" );
        AddRow( "RawQueueCount", "0" );
        AddRow( "UnitQueueCount", "0" );
        AddRow( "RawDrops", "0" );
        AddRow( "UnitDrops", "0" );
        AddRow( "Overflow", "False" );

        AddRow( "DecodedTagsTotal", "0" );
        AddRow( "DecodeAvg (MTags/s)", "0.00" );

        AddRow( "CorrelationAvg (units/s)", "0.00" );
        AddRow( "CorrelationTagsTotal", "0" );
        AddRow( "CorrelationAvg (MTags/s)", "0.00" );
        AddRow( "CorrelatedUnitsTotal", "0" );

        AddRow( "CommitAvg (slices/s)", "0.00" );
        AddRow( "DecoderWaitTotal", "0 ms" );
        AddRow( "CorrelatorWaitTotal", "0 ms" );

        AddRow( "WindowMs", "0" );
        AddRow( "MinCommitMs", "10" );
        AddRow( "RingDepth", "0" );
        AddRow( "ActiveSlices", "0" );
        AddRow( "LastCommitMs", "0" );

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds( 250 ) };
        // DispatcherTimer ticks on the UI thread, so rows can be updated directly; while paused it
        // keeps ticking but does nothing.
        _timer.Tick += ( _, _ ) => { if ( AutoRefresh ) RefreshNow(); };
        _timer.Start();

        // first fill
        RefreshNow();
    }

    // ---------- helpers ----------

    private void AddRow ( string key, string initialValue )
    {
        var row = new StatRow( key, initialValue );
        Rows.Add( row );
        // A duplicate key would replace the map entry but leave both rows in Rows, so only the
        // later row would be updated.
        _rowMap[ key ] = row;
    }

    /// <summary>
    /// Below one second it shows whole milliseconds, otherwise seconds with two decimals: 999 gives
    /// "999 ms", 1500 gives "1.50 s".
    /// </summary>
    private static string FmtMs ( long ms )
        => ms < 1000 ? $"{ms} ms" : $"{ms / 1000.0:0.00} s";

    /// <summary>
    /// N0 adds group separators for the current culture, e.g. 1234567 becomes "1,234,567" in en-US.
    /// </summary>
    private static string FmtInt ( long v )
        => v.ToString( "N0" );

    private void Set ( string key, string value )
    {
        if ( _rowMap.TryGetValue( key, out var row ) )
            row.Value = value;
    }

    // ---------- refresh ----------

    public void RefreshNow ()
    {
        var s = _correlator.Status;

        // hh shows only the hours part of the TimeSpan, so after 24 hours the display wraps back
        // to 00.
        Set( "Uptime", _uptime.Elapsed.ToString( @"hh\:mm\:ss" ) );
        Set( "RawQueueCount", FmtInt( s.RawQueueCount ) );
        Set( "UnitQueueCount", FmtInt( s.UnitQueueCount ) );
        Set( "RawDrops", FmtInt( s.RawDrops ) );
        Set( "UnitDrops", FmtInt( s.UnitDrops ) );
        Set( "Overflow", s.IsOverflow.ToString() );

        Set( "DecodedTagsTotal", FmtInt( s.DecodedTagsTotal ) );
        Set( "DecodeAvg (MTags/s)", $"{s.DecodedMTagsPerSecondAvg:0.00}" );

        Set( "CorrelationAvg (units/s)", $"{s.CorrelationUnitsPerSecondAvg:0.00}" );
        Set( "CorrelationTagsTotal", FmtInt( s.CorrelationTagsTotal ) );
        Set( "CorrelationAvg (MTags/s)", $"{s.CorrelationMTagsPerSecondAvg:0.00}" );
        Set( "CorrelatedUnitsTotal", FmtInt( s.CorrelatedUnitsTotal ) );

        Set( "CommitAvg (slices/s)", $"{s.CommittedSlicesPerSecondAvg:0.00}" );
        Set( "DecoderWaitTotal", FmtMs( s.DecoderWaitMsTotal ) );
        Set( "CorrelatorWaitTotal", FmtMs( s.CorrelatorWaitMsTotal ) );

        Set( "WindowMs", s.WindowMs.ToString() );
        Set( "MinCommitMs", s.MinCommitMs.ToString() );
        Set( "RingDepth", s.RingDepth.ToString() );
        Set( "ActiveSlices", s.ActiveSlices.ToString() );
        Set( "LastCommitMs", s.LastCommitMs.ToString() );

        RefreshInfo = AutoRefresh ? "Refreshing…" : "Paused";
    }

    // ---------- nested row (Avalonia-friendly) ----------

    public sealed class StatRow : ObservableObject
    {
        public string Key { get; }

        private string _value;
        public string Value
        {
            get => _value;
            // SetProperty raises PropertyChanged only when the new string differs, so values that
            // did not change cause no binding update.
            set => SetProperty( ref _value, value );
        }

        public StatRow ( string key, string value )
        {
            Key = key;
            _value = value;
        }
    }

    partial void OnAutoRefreshChanged ( bool value )
    {
        // Updates the label as soon as the toggle changes, without waiting for a tick or a manual
        // refresh.
        RefreshInfo = value ? "Refreshing…" : "Paused";
    }
}

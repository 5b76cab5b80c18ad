/*
 * Runs the program's jobs as a user would, on the one program that Session starts. The name
 * orderer runs the tests in order, A first and Zz last, so each test starts from the state the
 * earlier ones left. The remote tests N to P expect a connected device and the configured
 * settings, and the recorder tests reset what they change. Z closes the main window and reads back
 * the configuration it wrote. Zz builds a second App on an unreadable configuration and ends the
 * dispatcher, which is why it runs last.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dravario.Base.D7;
using Dravario.DAQ.Enums;
using Dravario.DAQ.OnlineHistogramming;
using LINTag_Capture.Configuration;
using LINTag_Capture.ViewModels;

namespace LINTag_Capture.Tests;

/// <summary>
/// The program's jobs, worked on the one running program; named in the order they run (closing
/// last).
/// </summary>
[TestCaseOrderer(ByNameOrderer.Name, ByNameOrderer.Assembly)]
public partial class AppTests
{
    private static MainViewModel Vm => Session.App.MainViewModel!;

    /// <summary>
    /// xUnit makes a new instance for each test, but Start acts only the first time.
    /// </summary>
    public AppTests() => Session.Start();

    [AvaloniaFact]
    public void A_StartsConnectsAndShowsTheDevice()
    {
        Assert.True(Session.Window.IsVisible);
        Session.WaitFor(() => Vm.DeviceState == TdcDeviceState.Connected);
        Session.WaitFor(() => Vm.Cps[0] != "0.00");
        Assert.Equal("Serial: LT1-STANDIN-0001", Vm.DeviceSerial);
        Assert.StartsWith("FPGA Temperature: 4", Vm.DeviceTemp);
        Session.WaitFor(() => Vm.PlotItems.Count > 0);
        Assert.Contains(Vm.OnlineStatus.RingBuffer[0].RetrieveData(), v => v > 5000);

        // The configured channel settings reached the device and came back in its state.
        Session.WaitFor(() => Vm.LastDeviceState.Settings?.ThresholdV[2] == -0.25f);
        Assert.Equal(2u, Vm.LastDeviceState.Settings.Divider[3]);
        // The correlation is set from the configuration.
        var correlator = Ioc.Default.GetRequiredService<LINTagV1OnlineCorrelator>();
        Assert.True(correlator.IsOnline);
        // The stop channel of 1 comes from initialStopChannel in the session's configuration.
        Assert.Equal((0, 1), (correlator.StartChannel, correlator.StopChannel));
    }

    [AvaloniaFact]
    public void B_RecordsTheTagStreamToAPhotonsFile()
    {
        var recorder = Ioc.Default.GetRequiredService<LINtagDotPhotonsrecorderViewModel>();
        var path = Path.Combine(Path.GetTempPath(), $"lintag-{Guid.NewGuid():N}.photons");
        // Without a file path, recording cannot start.
        Assert.False(recorder.CanStartRecording);
        recorder.FilePath = path;
        Session.WaitFor(() => recorder.CanStartRecording);

        recorder.IsRecording = true;
        Session.WaitFor(() => recorder.FilePhotonCount > 1000);
        recorder.IsRecording = false;
        // Runs the pending UI jobs so the stop is handled before the file is opened.
        Dispatcher.UIThread.RunJobs();

        using var file = new D7FileReader(path, "", "");
        var count = file.Datasets["/photons/time"].Items;
        Assert.Equal(count, file.Datasets["/photons/channel"].Items);
        Assert.True(count >= 1000);
        var times = file.ReadT<ulong>("/photons/time", 0, (int)count);
        var channels = file.ReadT<byte>("/photons/channel", 0, (int)count);
        Assert.Contains(channels, c => c == 0);
        Assert.Contains(channels, c => c == 9);
        Assert.True(times[^1] > times[0]);
        Assert.Equal(0ul, file.ReadT<ulong>("/photons/ms", 0, 1)[0]);
        Assert.False(recorder.IsOverflow);
    }

    [AvaloniaFact]
    public void Ba_RecordingChunksNumbersFilesAndStopsWhenTheLinkIsLost()
    {
        var recorder = Ioc.Default.GetRequiredService<LINtagDotPhotonsrecorderViewModel>();
        // No extension is given; each chunk adds its number, as in _0007.photons.
        var path = Path.Combine(Path.GetTempPath(), $"lintag-{Guid.NewGuid():N}");
        recorder.FilePath = path;
        recorder.FileNumber = 7;
        recorder.ChunkTime = 1;
        recorder.ChunkRecord = true;
        Session.WaitFor(() => recorder.CanStartRecording);
        recorder.IsRecording = true;
        // Starting at 7 with 1 s chunks, two rollovers reach file 9, so the timeout is 5 s.
        Session.WaitFor(() => recorder.FileNumber == 9, 5000);

        // A lost link ends the recording, unless it is to recover.
        var uri = Vm.DeviceUri;
        // The device cannot be reached at this address, so the link is lost.
        Vm.DeviceUri = $"http://127.0.0.2:{Session.DevicePort}";
        Session.WaitFor(() => !recorder.IsRecording);
        Assert.True(File.Exists(path + "_0007.photons") && File.Exists(path + "_0008.photons") && File.Exists(path + "_0009.photons"));
        Vm.DeviceUri = uri;
        Session.WaitFor(() => recorder.CanStartRecording);
        recorder.ChunkRecord = false;
        // With recovery on, the recording outlives the disconnection asserted below.
        recorder.RecoverAfterConnectionLoss = true;
        recorder.IsRecording = true;
        Vm.DeviceUri = $"http://127.0.0.2:{Session.DevicePort}";
        Session.WaitFor(() => Vm.DeviceState == TdcDeviceState.Disconnected);
        Assert.True(recorder.IsRecording);
        Vm.DeviceUri = uri;
        Session.WaitFor(() => Vm.DeviceState == TdcDeviceState.Connected);
        recorder.IsRecording = false;
        recorder.RecoverAfterConnectionLoss = false;
        // Resets the recorder's settings so later tests start from plain recording.
        recorder.FileNumber = null;
    }

    /// <summary>Ends the program's dispatcher, so it runs last.</summary>
    [AvaloniaFact]
    public void Zz_UnreadableConfigurationShowsAnErrorAndEnds()
    {
        // Truncated JSON in the same file the program reads at start makes the configuration
        // unreadable.
        File.WriteAllText(Session.ConfigPath, "{ \"remotePort\": ");
        // With its own lifetime and explicit shutdown, only the program can set the exit code.
        var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        int? exitCode = null;
        lifetime.Exit += (_, e) => exitCode = e.ApplicationExitCode;
        var app = new App { ApplicationLifetime = lifetime };
        // On this configuration the App shows an error dialog as its main window instead of
        // creating a view model.
        app.OnFrameworkInitializationCompleted();

        var dialog = lifetime.MainWindow!;
        Assert.Contains("configuration error", dialog.Title);
        Assert.Null(app.MainViewModel);
        dialog.Show();
        Assert.Null(exitCode);
        dialog.Close();
        Dispatcher.UIThread.RunJobs();
        // The exit code, 1, is set only once the dialog is closed and its jobs have run.
        Assert.Equal(1, exitCode);
    }

    [AvaloniaFact]
    public void Z_ClosingMirrorsStateIntoTheConfigurationFile()
    {
        // Closing the window writes the current state into the configuration file, so stop channel
        // 3 should be found there.
        Vm.SetStopChannel(3);
        Session.Window.Close();
        Dispatcher.UIThread.RunJobs();

        var config = new LinTagCaptureConfiguration();
        config.OverlayFromConfigJSON();
        Assert.Equal(3, config.initialStopChannel);
        Assert.Equal(-0.25f, config.initialThresholds[2]);
        // The device URI is written back with a trailing slash added.
        Assert.Equal($"http://127.0.0.1:{Session.DevicePort}/", config.defaultDeviceUri);
    }
}

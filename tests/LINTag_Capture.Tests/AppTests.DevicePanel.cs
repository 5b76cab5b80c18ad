/*
 * Exercises the device settings panel against a simulated device. Commands on the channel and gate
 * view models parse and range-check their input and send settings to the device. Each test then
 * waits until the reported state comes back through LastDeviceState. Toggles flip what the device
 * last reported, so a model that has seen no state does nothing. Clock source selection and
 * firmware upload are checked through the status text they set.
 */
using System.ComponentModel.DataAnnotations;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Dravario.DAQ.Enums;
using Dravario.Proto.DAQ.LINTagV1;
using LINTag_Capture.ViewModels;
using LINTagDevice;
using Microsoft.Extensions.DependencyInjection;

namespace LINTag_Capture.Tests;

public partial class AppTests
{
    /// <summary>
    /// These are the settings from the last state the device reported, and they lag behind commands
    /// until the round trip completes.
    /// </summary>
    private static Settings Reported => Vm.LastDeviceState.Settings;
    private static SimulatedDevice Device => Session.Device.Services.GetRequiredService<SimulatedDevice>();

    /// <summary>Lets the client send what is queued and the states come back.</summary>
    private static long SettledUpdateCount()
    {
        for (var i = 0; i < 10; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(30);
        }
        return Device.UpdateCount;
    }

    [AvaloniaFact]
    public void C_ChannelCommandsFollowTheirRangesAndUnits()
    {
        Session.WaitFor(() => Vm.DeviceState == TdcDeviceState.Connected && Reported != null);
        var ch = Vm.Channels[4];
        // Before its first state a panel has nothing to flip: a toggle is let be.
        new ChannelSettingsModel("5", 4).ToggleHizChannelCommand.Execute(null);

        ch.SetNewVoltageCommand.Execute("-450m");
        Session.WaitFor(() => Reported.ThresholdV[4] == -0.45f);
        // 2.6 V and -2.1 V lie outside the accepted range, so they throw and leave the last
        // threshold in place.
        Assert.Throws<ValidationException>(() => ch.SetNewVoltageCommand.Execute("2.6 V"));
        Assert.Throws<ValidationException>(() => ch.SetNewVoltageCommand.Execute("-2.1"));
        Assert.Equal(-0.45, ch.ThresholdValue, 6);
        ch.RaiseCommand.Execute(null);
        // Raise steps by 0.01 V, so -0.45 becomes -0.44.
        Session.WaitFor(() => Math.Abs(Reported.ThresholdV[4] + 0.44f) < 1e-6);
        ch.SetNewVoltageCommand.Execute("2.5");
        ch.RaiseCommand.Execute(null); // past 2.5 V: ignored
        Session.WaitFor(() => Reported.ThresholdV[4] == 2.5f);
        Assert.Equal(2.5, ch.ThresholdValue, 6);

        ch.SetNewOffsetCommand.Execute("5n");
        Session.WaitFor(() => Reported.Offset[4] == 5000f);
        // Offsets are sent in ps and shown in ns with three decimals; one decrease takes 1,000 ps
        // off.
        Assert.Equal("5.000 ns", ch.OffsetString);
        Assert.Throws<ValidationException>(() => ch.SetNewOffsetCommand.Execute("101n"));
        ch.DecreaseOffsetCommand.Execute(null);
        Session.WaitFor(() => Reported.Offset[4] == 4000f);

        ch.SetNewDeadtimeCommand.Execute("1.5 ns");
        Session.WaitFor(() => Reported.DeadTimePs[4] == 1500u);
        Assert.Throws<ValidationException>(() => ch.SetNewDeadtimeCommand.Execute("100.1n"));
        ch.SetNewDeadtimeCommand.Execute("50p");
        // 50 ps less one decrease step would fall below zero, so the dead time stops at 0.
        ch.DecreaseDeadtimeCommand.Execute(null); // clamps at 0
        Session.WaitFor(() => Reported.DeadTimePs[4] == 0u);
    }

    [AvaloniaFact]
    public void D_TogglesFlipWhatTheDeviceLastReported()
    {
        var ch = Vm.Channels[5];
        Session.WaitFor(() => Reported.NimNttl[5] && !ch.Hiz);
        ch.ToggleHizChannelCommand.Execute(null);
        // Hiz is shown as the inverse of NimNttl, so the toggle clears NimNttl on the device.
        Session.WaitFor(() => !Reported.NimNttl[5] && ch.Hiz);
        ch.ToggleEnableFallingCommand.Execute(null);
        // Falling-edge suppression for channel 5 is held at index 13 and rising-edge suppression
        // at index 5.
        Session.WaitFor(() => Reported.Supress[13] && !ch.EnableFalling && ch.EnableRising);
        ch.ToggleEnableRisingCommand.Execute(null);
        Session.WaitFor(() => Reported.Supress[5] && !ch.EnableRising);
        ch.ToggleProlongedDeadtimeCommand.Execute(null);
        Session.WaitFor(() => Reported.ProlongedDeadTime[5] && ch.ProlongedDeadtime);
        ch.ToggleStaticCalibrationCommand.Execute(null);
        Session.WaitFor(() => Reported.StaticCalibration[5] && ch.StaticCalibration);
        // Each toggle sent the whole last state back, so the earlier ones still stand.
        Assert.True(Reported.Supress[13]);
        Assert.False(Reported.NimNttl[5]);

        ch.Divider = 40; // outside 1..32: not sent
        ch.Divider = 4;
        Session.WaitFor(() => Reported.Divider[5] == 4u);
        ch.Divider = 33;
        // Only dividers from 1 to 32 are sent. After 33, the settled wait shows the device still
        // holds 4.
        SettledUpdateCount();
        Assert.Equal(4u, Reported.Divider[5]);
    }

    [AvaloniaFact]
    public void E_GateChangesNeedAGateAndAChange()
    {
        Session.WaitFor(() => Vm.GateAvailable);
        // The count is read after traffic has settled, so any send by the steps below would raise
        // it.
        var before = SettledUpdateCount();

        // A window whose view model has seen no state yet has no gate to change.
        var window = new ChannelSettingsWindowViewModel();
        window.ToggleGateEnableCommand.Execute(null);
        window.GateEpochsAfter = 9;
        // Outside 0..16, or back to the value the device holds: nothing is sent.
        Vm.GateEpochsBefore = 17;
        Vm.GateEpochsBefore = (int)Reported.Gate.EpochsBefore;
        Thread.Sleep(300);
        // None of the changes above reached the device as an update.
        Assert.Equal(before, Device.UpdateCount);

        Vm.ToggleGateEnableCommand.Execute(null);
        Session.WaitFor(() => Reported.Gate.Enable && Vm.GateEnable);
        Vm.GateEpochsAfter = 16;
        Session.WaitFor(() => Reported.Gate.EpochsAfter == 16u);
        // A change made in the main view model reaches the separate window's view model through
        // the reported state, and the next step shows the reverse.
        Session.WaitFor(() => window.GateAvailable && window.GateEpochsAfter == 16);
        window.GateEpochsBefore = 5;
        Session.WaitFor(() => Reported.Gate.EpochsBefore == 5u && Vm.GateEpochsBefore == 5);
        Vm.Channels[2].ToggleGateReferenceCommand.Execute(null);
        // 0x0404 has bits 2 and 10 set.
        Session.WaitFor(() => Reported.Gate.Mask == 0x0404u && Vm.Channels[2].GateReference);
        window.ToggleGateEnableCommand.Execute(null);
        Session.WaitFor(() => !Reported.Gate.Enable);
    }

    [AvaloniaFact]
    public void F_ClockSourceMapsBothWays()
    {
        var settings = new MainSettingsViewModel();
        settings.UpdateClockSource(2);
        // Selection 2 maps to Gpsdo and 1 to External, and the reported clock config maps back to
        // the same selection.
        Session.WaitFor(() => Vm.LastDeviceState.Telemetry.ClockConfig == ClockConfig.Gpsdo && settings.ClockSourceSelection == 2);
        settings.UpdateClockSource(1);
        Session.WaitFor(() => Vm.LastDeviceState.Telemetry.ClockConfig == ClockConfig.External && settings.ClockSourceSelection == 1);
        settings.UpdateClockSource(-1); // unknown: internal
        Session.WaitFor(() => Vm.LastDeviceState.Telemetry.ClockConfig == ClockConfig.Device && settings.ClockSourceSelection == 0);
        Assert.Equal("250.00 MHz", settings.TdcFrequency);
    }

    [AvaloniaFact]
    public async Task G_FirmwareUploadReportsSuccessAndFailure()
    {
        var settings = new MainSettingsViewModel();
        var upload = (IAsyncRelayCommand)settings.UploadFileCommand;
        // Without a selected file the command only sets a status message.
        await upload.ExecuteAsync(null);
        Assert.Equal("No file selected!", settings.StatusMessage);

        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[300_000]);
        settings.SelectedFile = file;
        await upload.ExecuteAsync(null);
        Assert.StartsWith("Upload successful", settings.StatusMessage);
        // A 300,000-byte file of zeros uploads fully, leaving progress at 1.0 and the upload flag
        // cleared.
        Assert.Equal(1.0, settings.UploadProgress);
        Assert.False(settings.IsUploading);

        // A device address whose host has nothing on the update port.
        var uri = Vm.DeviceUri;
        Vm.DeviceUri = $"http://127.0.0.2:{Session.DevicePort}";
        await upload.ExecuteAsync(null);
        Assert.StartsWith("Error: ", settings.StatusMessage);
        // The address is restored and the test waits for the connection, so later tests find the
        // device connected.
        Vm.DeviceUri = uri;
        Session.WaitFor(() => Vm.DeviceState == TdcDeviceState.Connected);
    }
}

/*
 * Holds the settings window's bindable state: the clock-source combo index, the TDC frequency text
 * and the build details. The constructor reads these from DeviceSettings and BuildVersionInfo.
 * Each ObservableProperty field generates a public property that raises change notifications.
 * UpdateClockSource writes the chosen external frequency back to DeviceSettings and refreshes the
 * shown frequency.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LINTag_Capture;
using LINTag_Capture.Utils;
using Dravario.Core;
using Dravario.DAQ;
using System;

namespace LINTag_Capture.ViewModels
{
    public partial class MainSettingsViewModel : ObservableObject
    {
        [ObservableProperty] private int clockSourceSelection;
        [ObservableProperty] private string tdcFrequency = string.Empty;
        [ObservableProperty] private string buildVersion = string.Empty;
        [ObservableProperty] private string buildBranch = string.Empty;
        [ObservableProperty] private string buildHash = string.Empty;
        [ObservableProperty] private string buildTime = string.Empty;

        public MainSettingsViewModel()
        {
            InitWindowState();
        }

        /// <summary>
        /// Only reads settings, so calling it again re-syncs every field with DeviceSettings and
        /// BuildVersionInfo.
        /// </summary>
        public void InitWindowState()
        {
            TdcFrequency = DeviceSettings.StandardFrequency.ToStringWithDot();

            // When the stored external frequency is Ext50MHz, the combo shows index 2; otherwise
            // the index comes from the ClockSource enum value.
            if (DeviceSettings.ExternalFrequency != FrequencyWhenExternal.Ext50MHz)
                ClockSourceSelection = (int)DeviceSettings.ClockSource;
            else
                ClockSourceSelection = 2;

            BuildVersion = BuildVersionInfo.Version;
            BuildBranch = BuildVersionInfo.Branch;
            BuildHash = BuildVersionInfo.CommitHash;
            // Keeps at most 14 characters, so a 40-character hash shows only its first 14, while a
            // shorter hash passes through unchanged.
            BuildHash = BuildHash.Length > 14 ? BuildHash.Substring(0, 14) : BuildVersionInfo.CommitHash;
            BuildTime = BuildVersionInfo.BuildTime;

        }

        /// <summary>
        /// Index 2 stores Ext50MHz and shows the external TDC frequency. Any other index, including
        /// -1 when nothing is selected, stores Ext10MHz and shows the standard frequency.
        /// </summary>
        public void UpdateClockSource(int selection)
        {
            if (selection == 2)
            {
                // Sets the bound index to the ClockSource enum value instead of keeping 2.
                ClockSourceSelection = (int)DeviceSettings.ClockSource;
                DeviceSettings.ExternalFrequency = FrequencyWhenExternal.Ext50MHz;
                TdcFrequency = DeviceSettings.ExternalTdcFrequency.ToStringWithDot();
                return;
            }

            DeviceSettings.ExternalFrequency = FrequencyWhenExternal.Ext10MHz;
            TdcFrequency = DeviceSettings.StandardFrequency.ToStringWithDot();
        }
    }
}

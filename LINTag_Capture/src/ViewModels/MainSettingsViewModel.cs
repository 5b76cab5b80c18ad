/*
 * Backs a settings screen that mirrors device telemetry and sends clock changes and firmware
 * uploads. The client and main view model come from the default service container at construction.
 * Each state event rewrites the frequency text and the clock selection, while UpdateClockSource
 * sends a chosen index back as settings. Picking a file enables the upload command, which PUTs the
 * file over HTTP to the device's host and reports progress and outcome through bound properties.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using LINTag_Capture.Auxiliary;
using Dravario.Base;
using Dravario.DAQ.LINTagV1;
using Dravario.Proto.DAQ.LINTagV1;

namespace LINTag_Capture.ViewModels;

public partial class MainSettingsViewModel : ViewModelBase
{
    private Client _client;
    private MainViewModel _mainViewModel;
    [ObservableProperty] private int _clockSourceSelection;
    private const int UpdatePort = 10031;
    [ObservableProperty] private string _selectedFile = default;
    [ObservableProperty] private double _uploadProgress;
    [ObservableProperty] private bool _isUploading;
    private string UpdateUrl
    {
        get
        {
            // Only the host is kept, so the scheme and port in DeviceUri are replaced by plain
            // HTTP on UpdatePort. A DeviceUri that isn't absolute makes the Uri constructor throw,
            // which the upload's catch turns into an error message.
            var host = new Uri(_mainViewModel.DeviceUri).Host;
            return $"http://{host}:{UpdatePort}/update";
        }
    }
    /// <summary>
    /// Null becomes empty, so the view shows an empty name rather than null before any file is
    /// chosen.
    /// </summary>
    public string SelectedFileName => Path.GetFileName(SelectedFile ?? "");
    public ICommand SelectFileCommand { get; }
    public ICommand UploadFileCommand { get; }
    
    public string BuildVersion => BuildInfo.Version;
    public string BuildBranch => BuildInfo.Branch;
    public string BuildHash => BuildInfo.Hash;
    public string BuildTime => BuildInfo.Time;
    
    
    [ObservableProperty] private string _tdcFrequency = "--";
    private readonly HttpClient _httpClient = new();
    
    [ObservableProperty] private string _statusMessage = "Select a file to upload.";
    
    
    public MainSettingsViewModel()
    {
        // The cast needs the registered IClient to be the concrete Client, or construction throws
        // InvalidCastException.
        _client = (Client)Ioc.Default.GetRequiredService<IClient>();
        _mainViewModel = Ioc.Default.GetRequiredService<MainViewModel>();
        _client.StateReceived += ClientOnStatusReceived;
        
        SelectFileCommand = new AsyncRelayCommand(SelectFileAsync);
        UploadFileCommand = new AsyncRelayCommand(UploadFileAsync, CanUploadFile);
    }
    
    private void ClientOnStatusReceived(object? sender, State e)
    {
        // Two decimals are kept, so 250.126 is shown as "250.13 MHz".
        TdcFrequency = $"{e.Telemetry.ClockFrequency:0.00} MHz";
        
        // This is the inverse of the mapping in UpdateClockSource, so indices must stay in the
        // same order in both. Unknown configs display as Internal.
        ClockSourceSelection = e.Telemetry.ClockConfig switch
        {
            ClockConfig.Internal => 0,
            ClockConfig.ExternalSync => 1,
            ClockConfig.ExternalStd => 2,
            _ => 0
        };
    }
    
    /// <summary>
    /// An out-of-range index, such as -1 or 3, falls through to Internal rather than failing.
    /// </summary>
    public void UpdateClockSource(int index)
    {
        var clockConfig = index switch
        {
            0 => ClockConfig.Internal,
            1 => ClockConfig.ExternalSync,
            2 => ClockConfig.ExternalStd,
            _ => ClockConfig.Internal
        };

        _client.Update(new Settings { ClockConfig = clockConfig });
    }
    
    private async Task SelectFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Firmware Update File",
            AllowMultiple = false
        };

        // The parent is null when the app isn't running with a classic desktop lifetime.
        var parentWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var result = await dialog.ShowAsync(parentWindow);

        // A cancelled dialog returns null or an empty array, which keeps the previous selection.
        if (result is { Length: > 0 })
        {
            SelectedFile = result[0];
            // SelectedFileName is computed, so its change must be raised by hand. The command must
            // also be told so that it re-checks CanUploadFile.
            OnPropertyChanged(nameof(SelectedFileName));
            StatusMessage = "";
            (UploadFileCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
        }
    }
    
    private bool CanUploadFile() => !string.IsNullOrEmpty(SelectedFile);
    
    private async Task UploadFileAsync()
    {
        // Repeats the CanUploadFile check, because the command can still be executed directly.
        if (string.IsNullOrEmpty(SelectedFile))
        {
            StatusMessage = "No file selected!";
            return;
        }

        try
        {
            // Set inside the try, so the finally block always clears it, even when opening the
            // file or sending the request throws.
            IsUploading = true;
            StatusMessage = "Uploading…";

            // Open the file for reading
            using var fileStream = new FileStream(SelectedFile, FileMode.Open, FileAccess.Read);

            // Wrap it in a progress-reporting content
            var progressContent = new ProgressableStreamContent(
                new StreamContent(fileStream),
                fileStream.Length,
                progress => UploadProgress = progress
            );

            // Perform the PUT request
            var response = await _httpClient.PutAsync(UpdateUrl, progressContent);
            // A non-success HTTP status is reported here. A missing file or an unreachable host
            // throws instead and ends in the catch block.
            StatusMessage = response.IsSuccessStatusCode
                ? "Upload successful. Follow the on-device instructions to complete the update."
                : "Upload failed: " + response.ReasonPhrase;
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            IsUploading = false;
        }
    }
}

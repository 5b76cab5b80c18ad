/*
 * Starts the desktop app: reads the configuration, registers the shared services and view models,
 * opens the main window and starts a gRPC server for remote control. On a configuration error an
 * error window replaces all of this and closing it ends the program. Closing the main window
 * closes child windows, writes the state back to the configuration file and stops the server.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dravario.DAQ.LINTagV1;
using Dravario.DAQ.OnlineHistogramming;
using LINTag_Capture.Configuration;
using LINTag_Capture.Utils;
using LINTag_Capture.ViewModels;
using LINTag_Capture.Views;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LINTag_Capture;

public partial class App : Application
{
    private LinTagCaptureConfiguration _config;
    private WebApplication? _remoteServer;

    /// <summary>The main window's view model, once the window is up.</summary>
    public MainViewModel? MainViewModel { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _config = new LinTagCaptureConfiguration();
            try
            {
                // Any failure here shows the error window and returns before services, window or
                // server are set up.
                _config.OverlayFromConfigJSON();
            }
            catch (Exception ex)
            {
                ShowConfigurationError(desktop, ex);
                base.OnFrameworkInitializationCompleted();
                return;
            }

            // The client is made here, on the UI thread, so its state events arrive on it.
            var client = new Client();
            // Every entry is a singleton, and the correlator and IClient share the same client
            // instance.
            Ioc.Default.ConfigureServices(new ServiceCollection()
                .AddSingleton(this)
                .AddSingleton(_config)
                .AddSingleton(new LINTagState())
                .AddSingleton<IClient>(client)
                .AddSingleton(new LINTagV1OnlineCorrelator(client))
                .AddSingleton<LINtagDotPhotonsrecorderViewModel>()
                .AddSingleton<MainViewModel>()
                .BuildServiceProvider());

            // Resolved only after ConfigureServices, since the view model comes from this
            // container.
            MainViewModel = Ioc.Default.GetRequiredService<MainViewModel>();
            var window = new MainWindow { DataContext = MainViewModel };
            window.Closing += (_, _) => OnMainWindowClosing();
            desktop.MainWindow = window;
            // Wait blocks the UI thread until Kestrel is listening, so the window is shown only
            // once the server is up.
            StartRemoteServer();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Child windows close and state is mirrored into the configuration before WriteBack, so the
    /// file gets the final values; stopping the server is waited on for at most five seconds.
    /// </summary>
    private void OnMainWindowClosing()
    {
        MainViewModel!.CloseAllChildWindow();
        MainViewModel.MirrorStateToConfig();
        JsonSettingsStore.WriteBack(_config);
        _remoteServer?.StopAsync().Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>Serves LINTagRemoteService (gRPC over HTTP/2) on remoteBind:remotePort.</summary>
    private void StartRemoteServer()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k =>
        {
            // Only the exact text "localhost" uses the loopback listener; any other remoteBind
            // must parse as an IP address, or IPAddress.Parse throws a FormatException.
            if (_config.remoteBind == "localhost")
                k.ListenLocalhost(_config.remotePort, o => o.Protocols = HttpProtocols.Http2);
            else
                k.Listen(System.Net.IPAddress.Parse(_config.remoteBind), _config.remotePort, o => o.Protocols = HttpProtocols.Http2);
        });
        builder.Services.AddGrpc();
        _remoteServer = builder.Build();
        _remoteServer.MapGrpcService<LINTagRemoteService>();
        // A startup failure such as a port already in use surfaces here, wrapped in an
        // AggregateException by Wait.
        _remoteServer.StartAsync().Wait();
    }

    /// <summary>Shows why the configuration could not be read; the program ends when it is closed.</summary>
    private static void ShowConfigurationError(IClassicDesktopStyleApplicationLifetime desktop, Exception ex)
    {
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        var dialog = new Window
        {
            Title = "LINTag Capture: configuration error",
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 12,
                Children = { new TextBlock { Text = ex.Message, MaxWidth = 500, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, close },
            },
        };
        close.Click += (_, _) => dialog.Close();
        // Exit code 1 marks the configuration failure.
        dialog.Closed += (_, _) => desktop.Shutdown(1);
        // Making the dialog the main window lets the desktop lifetime show it as the only window.
        desktop.MainWindow = dialog;
    }
}

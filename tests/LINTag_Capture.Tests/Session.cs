using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using LINTag_Capture.Views;
using Microsoft.AspNetCore.Builder;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: AvaloniaTestApplication(typeof(LINTag_Capture.Tests.Session))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace LINTag_Capture.Tests;

/// <summary>
/// One program a test run, as a user starts it: the device stand-in on 127.0.0.1, a configuration
/// beside the program pointing at it, then the App set up as the desktop start sets it up.
/// </summary>
public static class Session
{
    public static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "LINTagCapture_config.json");
    public static int DevicePort { get; private set; }
    public static int RemotePort { get; private set; }
    public static App App { get; private set; } = null!;
    public static MainWindow Window { get; private set; } = null!;
    public static WebApplication Device { get; private set; } = null!;

    /// <summary>The device stand-in and the configuration come first: the App starts while it is set up.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        DevicePort = FreePort();
        RemotePort = FreePort();
        Device = LINTagDevice.DeviceServer.Build(DevicePort, 10031);
        Device.StartAsync().Wait();
        File.WriteAllText(ConfigPath, $$"""
            {
              "defaultDeviceUri": "http://127.0.0.1:{{DevicePort}}",
              "remoteBind": "127.0.0.1",
              "remotePort": {{RemotePort}},
              "initialThresholds": [ -0.5, -0.5, -0.25, -0.5, -0.5, -0.5, -0.5, -0.5 ],
              "initialDivider": [ 1, 1, 1, 2, 1, 1, 1, 1 ],
              "initialStopChannel": 1
            }
            """);
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // The desktop lifetime the program starts with; the headless session sets up none of its own.
        typeof(AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown });
        return builder;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Shows the main window once.</summary>
    public static void Start()
    {
        if (App != null) return;
        App = (App)Application.Current!;
        Window = (MainWindow)((IClassicDesktopStyleApplicationLifetime)App.ApplicationLifetime!).MainWindow!;
        Window.Show();
    }

    /// <summary>Runs the UI thread's jobs until condition holds.</summary>
    public static void WaitFor(Func<bool> condition, int timeoutMs = 15000)
    {
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        while (DateTime.Now < until)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return;
            Thread.Sleep(20);
        }
        throw new TimeoutException("condition not met in time");
    }
}

/// <summary>Runs a class's tests in the order of their names.</summary>
public class ByNameOrderer : ITestCaseOrderer
{
    public const string Name = "LINTag_Capture.Tests.ByNameOrderer";
    public const string Assembly = "LINTag_Capture.Tests";

    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        => testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using LINTag_Capture.Configuration;
using LINTag_Capture.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Dravario.Base;
using Dravario.DAQ;
using Dravario.DAQ.OnlineHistogramming;

namespace LINTag_Capture.Views;

public partial class LINTagDotPhotonsRecorder : UserControl
{
    /// <summary>
    /// Loads the XAML, which declares the light and dark theme resources for this control, and takes
    /// the recorder view model as its DataContext.
    /// </summary>
    public LINTagDotPhotonsRecorder ()
    {
        InitializeComponent();
        DataContext = Ioc.Default.GetService<LINtagDotPhotonsrecorderViewModel>();
    }
}

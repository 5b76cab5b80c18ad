using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using LINTag_Capture.Configuration;
using LINTag_Capture.Correlation;
using LINTag_Capture.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Dravario.Base;
using Dravario.Base.UI.Plotting;
using Dravario.DAQ;
using Dravario.DAQ.OnlineHistogramming;
using Dravario.DAQ.PostprocessingRecorder;
using Dravario.UI.FileDialogService;
using Dravario.UI.LogWindow;

namespace LINTag_Capture.Views;

public partial class LINTagDotPhotonsRecorder : UserControl
{
    /// <summary>
    /// Only loads the XAML, which declares the light and dark theme resources for this control.
    /// </summary>
    public LINTagDotPhotonsRecorder ()
    {
        InitializeComponent();
    }
}

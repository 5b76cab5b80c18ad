using Avalonia.Controls;
using LINTag_Capture.Configuration;
using System.Text.Json;

namespace LINTag_Capture.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Only loads the XAML; layout and child controls are declared there.
    /// </summary>
    public MainView ()
    {
        InitializeComponent();
    }

    /// <summary>A click on the help picture closes its tooltip.</summary>
    private void InputElement_OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (Content is Control grid) ToolTip.SetIsOpen(grid, false);
    }
}

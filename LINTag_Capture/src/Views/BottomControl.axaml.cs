using Avalonia.Controls;

namespace LINTag_Capture.Views;

/// <summary>The rate and correlation plots, side by side.</summary>
public partial class BottomControl : UserControl
{
    public BottomControl()
    {
        InitializeComponent();
    }
}

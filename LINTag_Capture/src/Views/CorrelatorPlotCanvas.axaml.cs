/*
 * Code-behind for a user control whose content is declared entirely in XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Dravario.UI.Controls;


namespace LINTag_Capture.Views
{
    public partial class CorrelatorPlotCanvas : UserControl
    {
        public CorrelatorPlotCanvas()
        {
            // The control has no markup content until this load runs.
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

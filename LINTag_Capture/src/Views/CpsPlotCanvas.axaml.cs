/*
 * Code-behind for a user control whose layout lives wholly in its XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Dravario.UI.Controls;


namespace LINTag_Capture.Views
{
    public partial class CpsPlotCanvas : UserControl
    {
        public CpsPlotCanvas()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Applies the paired XAML markup to this instance.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

/*
 * Loads the window's markup, then binds it to a new table view model, created fresh for each
 * window.
 */
using Avalonia.Controls;
using LINTag_Capture.ViewModels;

namespace LINTag_Capture.Views
{
    public partial class OnlineHistogrammingStatsWindow : Window
    {
        public OnlineHistogrammingStatsWindow()
        {
            InitializeComponent();
            DataContext = new OnlineHistogrammingStatsTableViewModel();
        }
    }
}

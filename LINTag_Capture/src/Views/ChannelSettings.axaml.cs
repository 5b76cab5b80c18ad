/*
 * Avalonia window for channel settings that stays above other windows and binds its controls to a
 * channel settings view model it creates itself.
 */
using Avalonia.Controls;
using LINTag_Capture.ViewModels;
using System;

namespace LINTag_Capture.Views
{
    public partial class ChannelSettings : Window, IDisposable
    {
        public ChannelSettings()
        {
            InitializeComponent();
            this.Topmost = true;
            // Each window gets its own view model, so settings state is not shared between
            // windows.
            this.DataContext = new ChannelSettingsWindowViewModel();
        }

        public void Dispose()
        {
            Closed -= OnClosed;
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            Dispose();
        }
    }
}

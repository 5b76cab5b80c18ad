/*
 * Settings window that stays on top, binds to a new MainSettingsViewModel and passes clock-source
 * combo changes to it.
 */
using Avalonia.Controls;
using LINTag_Capture.ViewModels;
using System;

namespace LINTag_Capture.Views
{
    public partial class MainSettingsWindow : Window, IDisposable
    {
        public MainSettingsWindow()
        {
            InitializeComponent();
            Topmost = true;
            DataContext = new MainSettingsViewModel();
        }

        /// <summary>
        /// Skips the event unless both the data context and the sender have the expected types,
        /// then passes SelectedIndex, which can be -1.
        /// </summary>
        private void ClockSourceSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not MainSettingsViewModel viewModel)
                return;

            if (sender is not ComboBox comboBox)
                return;

            viewModel.UpdateClockSource(comboBox.SelectedIndex);
        }

        /// <summary>
        /// Only detaches OnClosed from Closed and releases nothing else.
        /// </summary>
        public void Dispose()
        {
            Closed -= OnClosed;
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // Closing the window runs Dispose, which removes this same handler.
            Dispose();
        }
    }
}

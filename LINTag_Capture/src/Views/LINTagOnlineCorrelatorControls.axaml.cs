/*
 * Code-behind for a user control that passes two combo box selections to the MainViewModel held in
 * DataContext: one chooses the correlator type, the other the time-binning option.
 */
using Avalonia.Controls;
using Avalonia.Input;
using LINTag_Capture.ViewModels;
using Dravario.Base.Correlator;
using Dravario.UI.Controls;

namespace LINTag_Capture.Views;

public partial class LINTagOnlineCorrelatorControls : UserControl {
    public LINTagOnlineCorrelatorControls() {
        InitializeComponent();
    }

    /// <summary>
    /// Maps the selected index to a correlator type: 0 gives StartStopMergeCorrelator and 1 gives
    /// MultiStartMultiStopMergeCorrelator. Any other index, such as -1 when nothing is selected,
    /// leaves the mode unchanged.
    /// </summary>
    private void CorrelatorTypeItemsControl_OnSelectionChanged(object? sender,
        SelectionChangedEventArgs e) {
        if (sender is null) {
            return;
        }

        // With no DataContext there is no view model to update, so the event is ignored.
        if (DataContext is null) {
            return;
        }

        var mvm = (MainViewModel)DataContext;
        var cb = (ComboBox)sender;
        if (cb.SelectedIndex == 0) {
            // Start-Stop correlator
            mvm.SetCorrelatorMode(typeof(StartStopMergeCorrelator));
        }

        if (cb.SelectedIndex == 1) {
            mvm.SetCorrelatorMode(typeof(MultiStartMultiStopMergeCorrelator));
        }
    }

    private void TimeBinningItemsControl_OnSelectionChanged(object? sender,
        SelectionChangedEventArgs e) {
        if (sender is null) {
            return;
        }

        if (DataContext is null) {
            return;
        }

        var mvm = (MainViewModel)DataContext;
        var cb = (ComboBox)sender;
        // The index is passed through unchanged, including -1 when the combo box has no selection.
        mvm.SetTimeBinningSelectorIndex(cb.SelectedIndex);
    }
}

/*
 * Shared base for view models, taking validation and change notification from ObservableValidator.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LINTag_Capture.ViewModels;

public class ViewModelBase : ObservableValidator
{
}

/*
 * Code-behind for the low-disk-space preference screen; it holds no state of its own, leaving the
 * view model in DataContext and reaching it on the dispatcher thread from any caller.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Setup;

namespace ELBELIA.Alta.Views.Setup;

/// <summary>
/// The low-disk-space preference: the minimum and recommended free disk space, in MB.
/// </summary>
[AutoView(typeof(LowDiskSpaceSettingsViewModel))]
public partial class LowDiskSpaceSettingsView : IView<LowDiskSpaceSettingsViewModel>
{
    public LowDiskSpaceSettingsView()
    {
        InitializeComponent();
    }

    public LowDiskSpaceSettingsViewModel ViewModel => Dispatcher.Invoke(() => (LowDiskSpaceSettingsViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(LowDiskSpaceSettingsViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// Passing a view model of another type throws InvalidCastException from the cast.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((LowDiskSpaceSettingsViewModel)viewModel);
}

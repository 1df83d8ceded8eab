/*
 * Code-behind that links the firmware updating screen to its view model through DataContext, with
 * each access marshalled to the dispatcher thread.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views.Setup;

/// <summary>
/// The firmware updating screen.
/// </summary>
[AutoView(typeof(FirmwareUpdatingViewModel))]
public partial class FirmwareUpdatingView : IView<FirmwareUpdatingViewModel>
{
    public FirmwareUpdatingView()
    {
        InitializeComponent();
    }

    public FirmwareUpdatingViewModel ViewModel => Dispatcher.Invoke(() => (FirmwareUpdatingViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Binding replaces any earlier view model outright, and the XAML bindings then follow the new
    /// DataContext.
    /// </summary>
    public void BindViewModel(FirmwareUpdatingViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((FirmwareUpdatingViewModel)viewModel);
}

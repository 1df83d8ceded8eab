/*
 * Code-behind for the calibrator screen, whose view model is kept only as the DataContext and read
 * or set via the dispatcher.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views.Setup;

/// <summary>
/// The calibrator screen.
/// </summary>
[AutoView(typeof(CalibratorViewModel))]
public partial class CalibratorView : IView<CalibratorViewModel>
{
    public CalibratorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Called off the UI thread, this blocks until the dispatcher runs the read.
    /// </summary>
    public CalibratorViewModel ViewModel => Dispatcher.Invoke(() => (CalibratorViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(CalibratorViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((CalibratorViewModel)viewModel);
}

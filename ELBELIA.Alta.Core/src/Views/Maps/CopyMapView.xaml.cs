/*
 * Code-behind of the XAML view for CopyMapViewModel, storing the view model as DataContext and
 * reading it back, each time synchronously on the UI thread through Dispatcher.Invoke.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The map copy screen.
/// </summary>
[AutoView(typeof(CopyMapViewModel))]
public partial class CopyMapView : IView<CopyMapViewModel>
{
    public CopyMapView()
    {
        InitializeComponent();
    }

    public CopyMapViewModel ViewModel => Dispatcher.Invoke(() => (CopyMapViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(CopyMapViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// Any view model other than CopyMapViewModel fails this cast.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((CopyMapViewModel)viewModel);
}

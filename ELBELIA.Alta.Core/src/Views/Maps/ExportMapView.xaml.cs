/*
 * Code-behind of the XAML view for ExportMapViewModel: its view model lives in DataContext, which
 * BindViewModel sets and ViewModel reads, both on the UI thread via the dispatcher.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The map export screen.
/// </summary>
[AutoView(typeof(ExportMapViewModel))]
public partial class ExportMapView : IView<ExportMapViewModel>
{
    public ExportMapView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null before the first BindViewModel call.
    /// </summary>
    public ExportMapViewModel ViewModel => Dispatcher.Invoke(() => (ExportMapViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(ExportMapViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((ExportMapViewModel)viewModel);
}

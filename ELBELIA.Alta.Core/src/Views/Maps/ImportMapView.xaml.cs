/*
 * Code-behind of the XAML view for ImportMapViewModel; the view model is held as DataContext, set
 * and read on the UI thread, and the IView members cast through the typed ones.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The map import screen.
/// </summary>
[AutoView(typeof(ImportMapViewModel))]
public partial class ImportMapView : IView<ImportMapViewModel>
{
    public ImportMapView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns null while DataContext is unset.
    /// </summary>
    public ImportMapViewModel ViewModel => Dispatcher.Invoke(() => (ImportMapViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(ImportMapViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((ImportMapViewModel)viewModel);
}

/*
 * Code-behind of the XAML view for PlotSelectorViewModel, keeping its view model as DataContext;
 * Dispatcher.Invoke blocks the calling thread until the UI thread has read or set it.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views.Harvest;

/// <summary>
/// The plot selection screen.
/// </summary>
[AutoView(typeof(PlotSelectorViewModel))]
public partial class PlotSelectorView : IView<PlotSelectorViewModel>
{
    public PlotSelectorView()
    {
        InitializeComponent();
    }

    public PlotSelectorViewModel ViewModel => Dispatcher.Invoke(() => (PlotSelectorViewModel)DataContext);

    /// <summary>
    /// The untyped getter returns the typed one, so it is also null before binding.
    /// </summary>
    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(PlotSelectorViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((PlotSelectorViewModel)viewModel);
}

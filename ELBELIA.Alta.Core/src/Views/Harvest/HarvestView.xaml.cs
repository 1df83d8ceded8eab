/*
 * Code-behind of the XAML view for HarvestViewModel: the DataContext is its view model, and
 * getting and setting it run synchronously on the UI thread.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views.Harvest;

/// <summary>
/// The harvest screen.
/// </summary>
[AutoView(typeof(HarvestViewModel))]
public partial class HarvestView : IView<HarvestViewModel>
{
    public HarvestView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null until BindViewModel runs, as casting a null DataContext gives null.
    /// </summary>
    public HarvestViewModel ViewModel => Dispatcher.Invoke(() => (HarvestViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(HarvestViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((HarvestViewModel)viewModel);
}

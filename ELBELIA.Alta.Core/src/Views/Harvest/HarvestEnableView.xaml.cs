/*
 * Code-behind of the XAML view for HarvestEnableViewModel, which holds its view model as
 * DataContext and reaches it only through Dispatcher.Invoke, so any thread may read or bind it.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views.Harvest;

/// <summary>
/// The harvest enable screen.
/// </summary>
[AutoView(typeof(HarvestEnableViewModel))]
public partial class HarvestEnableView : IView<HarvestEnableViewModel>
{
    public HarvestEnableView()
    {
        InitializeComponent();
    }

    public HarvestEnableViewModel ViewModel => Dispatcher.Invoke(() => (HarvestEnableViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(HarvestEnableViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// The cast throws InvalidCastException for any other view model type.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((HarvestEnableViewModel)viewModel);
}

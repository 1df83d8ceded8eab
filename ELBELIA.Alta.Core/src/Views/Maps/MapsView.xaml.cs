/*
 * Code-behind of the XAML view for MapsViewModel: binding sets the DataContext and also binds the
 * MapsList child to the view model's MapsListViewModel, both inside one dispatcher call.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The maps screen.
/// </summary>
[AutoView(typeof(MapsViewModel))]
public partial class MapsView : IView<MapsViewModel>
{
    public MapsView()
    {
        InitializeComponent();
    }

    public MapsViewModel ViewModel => Dispatcher.Invoke(() => (MapsViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(MapsViewModel viewModel) => Dispatcher.Invoke(() =>
    {
        DataContext = viewModel;
        // Runs in the same UI-thread call as setting DataContext.
        MapsList.BindViewModel(viewModel.MapsListViewModel);
    });

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((MapsViewModel)viewModel);
}

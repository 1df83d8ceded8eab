using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Spatial;

namespace ELBELIA.Alta.Views.Spatial;

/// <summary>
/// The spatial screen.
/// </summary>
[AutoView(typeof(SpatialScreenViewModel))]
public partial class SpatialScreenView : IView<SpatialScreenViewModel>
{
    public SpatialScreenView()
    {
        InitializeComponent();
        // The screen shows its own steps in this view's presenter, also where the view is placed
        // inside another screen's view.
        DataContextChanged += (_, e) => (e.NewValue as IViewPresenterAttachable)?.AttachViewPresenter((IViewPresenter)FindResource("ViewPresenter"));
    }

    public SpatialScreenViewModel ViewModel => Dispatcher.Invoke(() => (SpatialScreenViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(SpatialScreenViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((SpatialScreenViewModel)viewModel);
}

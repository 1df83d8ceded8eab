using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The new-map wizard's screen.
/// </summary>
[AutoView(typeof(NewMapViewModel))]
public partial class NewMapView : IView<NewMapViewModel>
{
    public NewMapView()
    {
        InitializeComponent();
        // The screen shows its own steps in this view's presenter, also where the view is placed
        // inside another screen's view.
        DataContextChanged += (_, e) => (e.NewValue as IViewPresenterAttachable)?.AttachViewPresenter((IViewPresenter)FindResource("ViewPresenter"));
    }

    public NewMapViewModel ViewModel => Dispatcher.Invoke(() => (NewMapViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(NewMapViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((NewMapViewModel)viewModel);
}

using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.NoteTaking;

namespace ELBELIA.Alta.Views.NoteTaking;

/// <summary>
/// The note taking screen.
/// </summary>
[AutoView(typeof(NoteTakingScreenViewModel))]
public partial class NoteTakingScreenView : IView<NoteTakingScreenViewModel>
{
    public NoteTakingScreenView()
    {
        InitializeComponent();
        // The screen shows its own steps in this view's presenter, also where the view is placed
        // inside another screen's view.
        DataContextChanged += (_, e) => (e.NewValue as IViewPresenterAttachable)?.AttachViewPresenter((IViewPresenter)FindResource("ViewPresenter"));
    }

    public NoteTakingScreenViewModel ViewModel => Dispatcher.Invoke(() => (NoteTakingScreenViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(NoteTakingScreenViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((NoteTakingScreenViewModel)viewModel);
}

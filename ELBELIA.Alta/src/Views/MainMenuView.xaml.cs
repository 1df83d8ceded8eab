/*
 * Binds the menu view to its view model and reads it back on the view's dispatcher, so either
 * works from any thread.
 */
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views;

public partial class MainMenuView : IView<MainMenuViewModel>
{
    public MainMenuView()
    {
        InitializeComponent();
    }

    public MainMenuViewModel ViewModel => Dispatcher.Invoke(() => (MainMenuViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(MainMenuViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// Casts and forwards to the typed overload; any other view model type throws
    /// InvalidCastException.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((MainMenuViewModel)viewModel);
}

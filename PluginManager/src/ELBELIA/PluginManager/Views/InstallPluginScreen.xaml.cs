/*
 * Code-behind for a view that keeps one InstallPluginViewModel attached as its DataContext and
 * listens to its Disposed and PropertyChanged events. BindViewModel first detaches its handlers
 * from whatever ViewModel currently returns. It then stores the new model and sets DataContext on
 * the dispatcher thread, switching there with Dispatcher.Invoke when called from another thread.
 * ViewModel prefers the explicitly bound reference and falls back to casting DataContext, so a
 * model set through XAML is still found.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using ELBELIA.PluginManager.ViewModels;

namespace ELBELIA.PluginManager.Views;

/// <summary>
/// Interaction logic for InstallPluginScreen.xaml
/// </summary>
[AutoView(typeof(InstallPluginViewModel))]
public partial class InstallPluginScreen : IWinView<InstallPluginViewModel>
{
    public InstallPluginScreen()
    {
        InitializeComponent();
    }

    #region Bind ViewModel ------------------------------

    private InstallPluginViewModel? _boundViewModel;

    /// <summary>
    /// Returns null when nothing was bound and DataContext holds some other type.
    /// </summary>
    public InstallPluginViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(InstallPluginViewModel? viewModel)
    {
        // Handlers are removed from the old model on the calling thread, before any switch to the
        // dispatcher.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;
            if (viewModel is not null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
        else
        {
            Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;
                if (viewModel is not null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }

    private InstallPluginViewModel? SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as InstallPluginViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as InstallPluginViewModel);
    }

    /// <summary>
    /// The cast throws InvalidCastException if a view model of another type is passed; null passes
    /// through and clears the binding.
    /// </summary>
    void IView.BindViewModel(IViewModel? viewModel) => BindViewModel((InstallPluginViewModel?)viewModel);

    #endregion

    #region View Model Events ------------------------------

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not InstallPluginViewModel viewModel) return;
        viewModel.Disposed -= WhenViewModelDisposed;
    }

    /// <summary>
    /// Occurs when a view model property has changed.
    /// </summary>
    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not InstallPluginViewModel viewModel) return;
    }

    #endregion
}

#pragma warning disable
#nullable enable
using System.ComponentModel;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Setup;

namespace ELBELIA.Alta.Views.Setup;

partial class SettingsProviderSetupView
{
    private SettingsProviderViewModel? _boundViewModel;

    public SettingsProviderViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(SettingsProviderViewModel viewModel)
    {
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        if (Dispatcher.CheckAccess())
        {
            Bind(viewModel);
        }
        else
        {
            Dispatcher.Invoke(() => Bind(viewModel));
        }
    }

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((SettingsProviderViewModel)viewModel);

    private void Bind(SettingsProviderViewModel viewModel)
    {
        _boundViewModel = viewModel;
        DataContext = viewModel;
        if (viewModel is not null)
        {
            viewModel.Disposed += WhenViewModelDisposed;
            viewModel.PropertyChanged += WhenViewModelPropertyChanged;
        }
    }

    private SettingsProviderViewModel? SafeCastDataContext()
        => Dispatcher.CheckAccess()
            ? DataContext as SettingsProviderViewModel
            : Dispatcher.Invoke(() => DataContext as SettingsProviderViewModel);

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is SettingsProviderViewModel viewModel)
        {
            viewModel.Disposed -= WhenViewModelDisposed;
        }
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }
}

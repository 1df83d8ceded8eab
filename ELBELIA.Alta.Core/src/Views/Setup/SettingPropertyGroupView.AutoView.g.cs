#pragma warning disable
#nullable enable
using System.ComponentModel;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Setup;

namespace ELBELIA.Alta.Views.Setup;

partial class SettingPropertyGroupView
{
    private SettingPropertyGroupViewModel? _boundViewModel;

    public SettingPropertyGroupViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(SettingPropertyGroupViewModel viewModel)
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

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((SettingPropertyGroupViewModel)viewModel);

    private void Bind(SettingPropertyGroupViewModel viewModel)
    {
        _boundViewModel = viewModel;
        DataContext = viewModel;
        if (viewModel is not null)
        {
            viewModel.Disposed += WhenViewModelDisposed;
            viewModel.PropertyChanged += WhenViewModelPropertyChanged;
        }
    }

    private SettingPropertyGroupViewModel? SafeCastDataContext()
        => Dispatcher.CheckAccess()
            ? DataContext as SettingPropertyGroupViewModel
            : Dispatcher.Invoke(() => DataContext as SettingPropertyGroupViewModel);

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is SettingPropertyGroupViewModel viewModel)
        {
            viewModel.Disposed -= WhenViewModelDisposed;
        }
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }
}

#pragma warning disable
#nullable enable
using System.ComponentModel;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Setup;

namespace ELBELIA.Alta.Views.Setup;

partial class SettingView
{
    private DeviceSettingViewModel? _boundViewModel;

    public DeviceSettingViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(DeviceSettingViewModel viewModel)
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

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((DeviceSettingViewModel)viewModel);

    private void Bind(DeviceSettingViewModel viewModel)
    {
        _boundViewModel = viewModel;
        DataContext = viewModel;
        if (viewModel is not null)
        {
            viewModel.Disposed += WhenViewModelDisposed;
            viewModel.PropertyChanged += WhenViewModelPropertyChanged;
        }
    }

    private DeviceSettingViewModel? SafeCastDataContext()
        => Dispatcher.CheckAccess()
            ? DataContext as DeviceSettingViewModel
            : Dispatcher.Invoke(() => DataContext as DeviceSettingViewModel);

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is DeviceSettingViewModel viewModel)
        {
            viewModel.Disposed -= WhenViewModelDisposed;
        }
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }
}

/*
 * Presents a DevicesViewModel as a WPF user control. It keeps the bound view model both in a field
 * and in DataContext so bindings can see it. BindViewModel detaches its handlers from whatever
 * view model is currently bound, then stores and subscribes the new one on the UI thread, going
 * through the Dispatcher when called from another thread. ViewModel returns the stored field, or
 * else casts DataContext, which is also read on the UI thread. When a bound view model is
 * disposed, its Disposed handler unsubscribes itself.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using ELBELIA.ServiceApp.ViewModel;

namespace ELBELIA.ServiceApp.Views;

/// <summary>
/// User control bound to a DevicesViewModel.  
/// </summary>
[AutoView(typeof(DevicesViewModel))]
public partial class DevicesView : UserControl, IView<DevicesViewModel>, IWinView<DevicesViewModel>
{
    /// <summary>
    /// Set only by BindViewModel; while it is null, ViewModel falls back to whatever DataContext
    /// holds.
    /// </summary>
    private DevicesViewModel? _boundViewModel;

    public DevicesView()
    {
        InitializeComponent();
    }

    public DevicesViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();
    IViewModel? IView.ViewModel => ViewModel;

    public void BindViewModel(DevicesViewModel? viewModel)
    {
        // Reads ViewModel before the new one is stored, so handlers come off the previously bound
        // view model; without this, rebinding would leave the old view model holding handlers into
        // this control.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        if (Dispatcher.CheckAccess() == true)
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

    private DevicesViewModel? SafeCastDataContext()
    {
        return (Dispatcher.CheckAccess() == true)
            ? DataContext as DevicesViewModel
            : Dispatcher.Invoke(() => DataContext as DevicesViewModel);
    }

    /// <summary>
    /// Null passes through and unbinds, while a view model of any other type throws
    /// InvalidCastException.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((DevicesViewModel?)viewModel);

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if(sender is not DevicesViewModel viewModel) return;

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not DevicesViewModel viewModel) return;
    }
}

/*
 * View for a UserNotificationViewModel, tied to it by the AutoView attribute. BindViewModel
 * unhooks the previous view model, then assigns the new one to a field and to DataContext on the
 * dispatcher thread and hooks its Disposed and PropertyChanged events. Reading ViewModel returns
 * the field, or the DataContext when nothing was bound. The explicit IView members cast to the
 * typed view model.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace ELBELIA.ServiceApp.Views;

[AutoView(typeof(UserNotificationViewModel))]
public partial class ServiceAppUserNotificationView : UserControl, IView<UserNotificationViewModel>, IView, IWinView<UserNotificationViewModel>, IWinView
{
    public ServiceAppUserNotificationView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Written only by BindViewModel; until then, ViewModel falls back to DataContext.
    /// </summary>
    private UserNotificationViewModel? _boundViewModel;
    public UserNotificationViewModel? ViewModel
    {
        get => _boundViewModel ?? SafeCastDataContext();
    }

    public void BindViewModel(UserNotificationViewModel viewModel)
    {
        // Unsubscribing handlers that were never attached does nothing, so this is harmless when
        // the old view model came only from DataContext.
        if (ViewModel is not null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
            ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext has thread affinity, so a call from a worker thread waits for the dispatcher
        // to perform the assignment.
        if (this.Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            this.DataContext = viewModel;

            // Passing null leaves DataContext empty and attaches no handlers.
            if (viewModel != null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
        else
        {
            this.Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                this.DataContext = viewModel;
                if (viewModel != null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                    viewModel.PropertyChanged += WhenViewModelPropertyChanged;
                }
            });
        }
    }
    /// <summary>
    /// Gives null when DataContext is not a UserNotificationViewModel.
    /// </summary>
    private UserNotificationViewModel? SafeCastDataContext()
    {
        return this.Dispatcher.CheckAccess() ? (this.DataContext as UserNotificationViewModel) : this.Dispatcher.Invoke(() => this.DataContext as UserNotificationViewModel);
    }

    #region IView Implementation

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Any view model of another type throws InvalidCastException here.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((UserNotificationViewModel)viewModel);

    /// <summary>
    /// Detaches only this Disposed handler from the disposed instance.
    /// </summary>
    private void WhenViewModelDisposed(object sender, System.EventArgs e)
    {
        if (sender is not UserNotificationViewModel vm) return;
        vm.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not UserNotificationViewModel vm) return;
    }

    #endregion
}

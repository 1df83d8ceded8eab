/*
 * Binds a UserNotificationViewModel to a WPF control and exposes it through the framework's IView
 * interface. Binding first detaches the Disposed and PropertyChanged handlers from whichever model
 * is current, whether it came from the field or from DataContext. It then assigns the new model to
 * both the field and DataContext on the dispatcher thread and subscribes to its events. Calls from
 * other threads wait on Dispatcher.Invoke.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using System.ComponentModel;
using System.Windows.Controls;

namespace ELBELIA.PluginManager.Views
{
    [AutoView(typeof(UserNotificationViewModel))]
    public partial class PluginManagerUserNotificationView : UserControl, IWinView<UserNotificationViewModel>
    {
        public PluginManagerUserNotificationView()
        {
            InitializeComponent();
        }

        public UserNotificationViewModel ViewModel
        {
            // A null field makes the getter cast DataContext instead, which yields null for any
            // other type.
            get { return _boundViewModel ?? SafeCastDataContext(); }
        }

        IViewModel IView.ViewModel
        {
            get { return ViewModel; }
        }

        private UserNotificationViewModel _boundViewModel;

        public void BindViewModel(UserNotificationViewModel viewModel)
        {
            // Unsubscribing before rebinding stops a replaced model from calling back into this
            // view.
            if (ViewModel != null)
            {
                ViewModel.Disposed -= WhenViewModelDisposed;
                ViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
            }

            // The field, DataContext and subscriptions are all changed together on the UI thread,
            // directly or inside a blocking Invoke.
            if (Dispatcher.CheckAccess())
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                if (viewModel != null)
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
        /// Wraps the DataContext read in Dispatcher.Invoke when the caller is not on the control's
        /// thread.
        /// </summary>
        private UserNotificationViewModel SafeCastDataContext()
        {
            if (Dispatcher.CheckAccess())
            {
                return DataContext as UserNotificationViewModel;
            }

            return Dispatcher.Invoke(() =>
            {
                return DataContext as UserNotificationViewModel;
            });
        }

        void IView.BindViewModel(IViewModel viewModel)
        {
            // The explicit cast throws if the interface caller passes a different view model type;
            // null is allowed.
            this.BindViewModel((UserNotificationViewModel)viewModel);
        }

        private void WhenViewModelDisposed(object sender, System.EventArgs e)
        {
            if (!(sender is UserNotificationViewModel viewModel)) { return; }
            // Unhooks just this handler when the model reports disposal; PropertyChanged stays
            // subscribed.
            viewModel.Disposed -= WhenViewModelDisposed;
        }

        private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only checks the sender's type and then returns.
            if (!(sender is UserNotificationViewModel viewModel)) { return; }
        }
    }
}

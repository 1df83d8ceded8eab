/*
 * Wraps one toast notification as a history entry whose RemoveCommand passes this entry to a
 * callback supplied by its owner, so the owner decides how it is removed and disposed.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels
{
    public partial class ToastHistoryEntryViewModel : ViewModelBase
    {
        private readonly Func<ToastHistoryEntryViewModel, Task> _removeAction;
        public ToastHistoryEntryViewModel(ToastNotification notification, Func<ToastHistoryEntryViewModel, Task> removeAction)
        {
            _removeAction = removeAction;
            Notification = notification;
        }

        public ToastNotification Notification { get; }

        /// <summary>
        /// The toolkit generates an async RemoveCommand from this Task-returning method.
        /// </summary>
        [RelayCommand]
        private Task Remove()
        {
            return _removeAction(this);
        }
    }
}

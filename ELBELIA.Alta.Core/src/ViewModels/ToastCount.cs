/*
 * Exposes a live count of notifications for one severity: each value from the supplied observable
 * sets Count, which also raises a change for HasNotifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels
{
    public partial class ToastCount : ViewModelBase
    {
        public ToastCount(IObservable<int> countObservable, NotificationSeverity severity)
        {
            Severity = severity;
            countObservable.Subscribe(c => Count = c).
                DisposeWith(this);
        }

        public NotificationSeverity Severity { get; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasNotifications))]
        private int _count;

        /// <summary>
        /// A count of 0 from the observable makes this false again.
        /// </summary>
        public bool HasNotifications => Count > 0;
    }
}

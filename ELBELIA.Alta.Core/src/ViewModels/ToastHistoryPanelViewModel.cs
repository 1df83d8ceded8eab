/*
 * Keeps a newest-first history of toast notifications raised through NotificationHub, capped at
 * MaxToastCount. A single SourceList drives everything else: a bound read-only collection for the
 * view, the HasNotifications flag and one ToastCount per severity, each built from its own
 * Connect() pipeline. Entries remove themselves through RemoveToast, and the clear command
 * disposes all of them. Disposing the panel detaches the hub handler and disposes the counts.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels
{
    [Injectable(InjectAs.Transient)]
    public partial class ToastHistoryPanelViewModel : ViewModelBase
    {
        public const int MaxToastCount = 20;

        private readonly SourceList<ToastHistoryEntryViewModel> _toastsSource = new SourceList<ToastHistoryEntryViewModel>();

        public ToastHistoryPanelViewModel(IAsyncDispatcher dispatcher)
        {
            ArgumentNullException.ThrowIfNull(dispatcher);

            _toastsSource = new SourceList<ToastHistoryEntryViewModel>().DisposeWith(this);

#pragma warning disable CA1806
            // Bind assigns the readonly _toastViewModels here, which is why ToastViewModels can
            // use the null-forgiving operator; changes reach that collection through the
            // dispatcher.
            _toastsSource.Connect().ObserveOnUI(dispatcher).Bind(out _toastViewModels).Subscribe().DisposeWith(this);
            _toastsSource
                .Connect()
                .Count()
                .Select(c => c > 0)
                .Subscribe(hasNotifications => HasNotifications = hasNotifications)
                .DisposeWith(this);
#pragma warning restore CA1806
            // Needs _toastsSource to exist, because each count subscribes to it.
            ToastCounts = CreateToastCounts();

            NotificationHub.ToastNotificationRequest += ToastNotificationReceived;
        }

        [ObservableProperty]
        private bool _hasNotifications;

        [ObservableProperty]
        private bool _isVisible;

        /// <summary>
        /// NotNull lets callers treat ToastCounts as non-null, since the constructor always assigns
        /// it.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        private IImmutableList<ToastCount>? _toastCounts;

        private readonly ReadOnlyObservableCollection<ToastHistoryEntryViewModel>? _toastViewModels;
        public IReadOnlyList<ToastHistoryEntryViewModel> ToastViewModels => _toastViewModels!;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Only a dispose with disposing set to true unhooks the hub handler and disposes the
            // counts.
            if (!disposing)
            {
                return;
            }

            NotificationHub.ToastNotificationRequest -= ToastNotificationReceived;

            ToastCounts.ForEach(t => t?.Dispose());
        }

        /// <summary>
        /// Builds one ToastCount per NotificationSeverity value, each counting only the entries
        /// whose notification has that severity.
        /// </summary>
        private ImmutableList<ToastCount> CreateToastCounts() =>
            Enum.GetValues<NotificationSeverity>().
                Select(s =>
                {
                    var obs = _toastsSource.Connect().
                        Filter(t => t.Notification.Severity == s).
                        Count();
                    return new ToastCount(obs, s);
                }).
                ToImmutableList();

        private void ToastNotificationReceived(object? sender, NotificationEventArgs<ToastNotification> e)
        {
            InsertToast(e.Notification);
        }

        /// <summary>
        /// The newest entry goes to index 0; when the list already holds 20, it reaches 21, and
        /// index 20 (the oldest) is removed, leaving 20.
        /// </summary>
        private void InsertToast(ToastNotification notification)
        {
            _toastsSource.Edit(list =>
            {

            list.Insert(0, new ToastHistoryEntryViewModel(notification, RemoveToast));

            while (list.Count > MaxToastCount)
                list.RemoveAt(MaxToastCount);
            });
        }

        /// <summary>
        /// A null entry is ignored; otherwise the entry leaves the list before it is disposed.
        /// </summary>
        private Task RemoveToast(ToastHistoryEntryViewModel? toastViewModel)
        {
            if (toastViewModel is null)
                return Task.CompletedTask;

            _toastsSource.Remove(toastViewModel);
            toastViewModel.Dispose();

            return Task.CompletedTask;
        }

        [RelayCommand]
        private void TogglePanelVisibility()
        {
            IsVisible = !IsVisible;
        }
        [RelayCommand]
        private void ClearToastHistory()
        {
            // The disposal and the clear happen in one Edit, so subscribers see a single batch of
            // changes; the panel is then hidden.
            _toastsSource.Edit(list =>
            {
                list.ForEach(viewModel =>
                {
                    viewModel.Dispose();
                });
                list.Clear();
            });
            IsVisible = false;
        }
    }
}

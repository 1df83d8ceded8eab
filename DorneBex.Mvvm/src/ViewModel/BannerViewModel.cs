using DorneBex.Core;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;

namespace DorneBex.Mvvm.ViewModel
{
   [Injectable(InjectAs.Transient)]
   public class BannerViewModel : ViewModelBase
   {
      #region private attribs
      private BannerNotification? _banner;
      private readonly object _queueLock = new();
      /// <summary>
      /// Ordered by priority, then by timestamp; PriorityQueue dequeues the smallest key first, so
      /// which enum values win depends on NotificationPriority's ordering.
      /// </summary>
      private readonly PriorityQueue<BannerNotification, (NotificationPriority priority, DateTime dateTime)> _queueNotifications =
         new();
      #endregion

      #region constructors
      /// <summary>
      /// Creates the view model and subscribes to banner requests
      /// </summary>
      public BannerViewModel(ILogger<BannerViewModel> logger)
         : base(logger)
      {
         NotificationHub.BannerNotificationRequest += WhenBannerRequestReceived;
         // The hub event is static, so the handler is removed on disposal; otherwise the hub would
         // keep this view model alive and keep feeding it banners.
         Disposable
            .Create(() => NotificationHub.BannerNotificationRequest -= WhenBannerRequestReceived)
            .DisposeWith(this);
      }
      #endregion

      #region Banner Property
      /// <summary>
      /// Provides the banner notification currently being displayed.
      /// </summary>
      public BannerNotification? Banner
      {
         get => _banner;
         private set
         {
            SetProperty(ref _banner, value);
            OnPropertyChanged(nameof(HasAction2));
            OnPropertyChanged(nameof(HasAction3));
         }
      }

      /// <summary>
      /// Provides indicator that the banner has a second button.
      /// </summary>
      public bool HasAction2 => Banner?.Action2 != null;
      /// <summary>
      /// Provides indicator that the banner has a third button.
      /// </summary>
      public bool HasAction3 => Banner?.Action3 != null;

      #endregion

      #region Queue Logic
      /// <summary>
      /// Retrieves the next, non-dismissed, <see cref="BannerNotification"/> notification.
      /// Dismissed notifications will be purged from the queue.
      /// </summary>
      /// <remarks>
      /// If the queue is empty or all are dismissed, NULL will be returned.
      /// </remarks>
      private BannerNotification? GetNextBanner()
      {
         // Dequeues until a banner that is not dismissed is found; each dismissed banner popped is
         // detached and dropped. Returns null when the queue runs out.
         BannerNotification? banner = null;
         do
         {
            // If banner is dismissed, continue looping
            if (banner != null)
            {
               // Only banners dismissed while queued reach here; the returned banner stays
               // attached.
               DetachBanner(banner);
            }

            // Pops the next highest scoring banner
            banner = _queueNotifications.Count > 0
               ? _queueNotifications.Dequeue()
               : null;
         } while (banner != null && banner.IsDismissed);

         return banner;
      }
      #endregion

      #region Notification Logic
      private void WhenBannerRequestReceived(object? sender, NotificationEventArgs<BannerNotification> e)
      {
         if (e.Notification.Severity == NotificationSeverity.Error ||
             e.Notification.Severity == NotificationSeverity.Warning)
         {
            Logger.LogWarning($"BANNER {e.Notification.Severity}: {e.Notification.Message}");
         }
         else
         {
            Logger.LogDebug($"BANNER {e.Notification.Severity}: {e.Notification.Message}");
         }
         // The lock guards both the queue and Banner, since requests and dismissals may arrive on
         // different threads.
         lock (_queueLock)
         {
            // Puts active banner into queue, if available
            if (Banner != null)
            {
               // The current banner goes back into the queue so it competes with the new one;
               // whichever scores best is shown, and the other waits.
               _queueNotifications.Enqueue(Banner, (Banner.Priority, Banner.TimeStamp));
            }

            // Puts new notification into the queue
            _queueNotifications.Enqueue(e.Notification, (e.Notification.Priority, e.Notification.TimeStamp));
            // Every new notification is attached once, when it is enqueued; re-enqueuing the
            // current banner above does not attach it again.
            AttachBanner(e.Notification);

            // Gets the *active* banner scoring queued notifications from *dismissed* notifications
            BannerNotification? nextBanner = GetNextBanner();

            // Add notification to the queue and set banner if different from previous banner.
            // Note, if the new notification has a higher priority, it will become the next banner.
            // However, if a higher priority notification has already been queued, the new notification
            // will get queued for the future and another higher priority banner will be chosen
            if (Banner != nextBanner)
            {
               // Assigned only on change to avoid a redundant PropertyChanged. The replaced banner
               // stays attached while it waits in the queue.
               Banner = nextBanner;
            }
         }
      }

      private void AttachBanner(BannerNotification? banner)
      {
         if (banner == null) return;

         // Attach our events for tracking
         if (banner.Action != null)
         {
            banner.Action.CommandExecuted += WhenActionExecuted;
         }

         if (banner.Action2 != null)
         {
            banner.Action2.CommandExecuted += WhenActionExecuted;
         }

         if (banner.Action3 != null)
         {
            banner.Action3.CommandExecuted += WhenActionExecuted;
         }

         banner.Changed += WhenBannerChanges;
         banner.DismissRequested += WhenDismissRequested;
      }

      private void WhenBannerChanges(object? sender, EventArgs e)
      {
         // Refresh binding on source action changes. Useful
         // if IsEnabled or Caption for the buttons change invalidating
         // the command state.
         OnPropertyChanged(nameof(Banner));
      }

      private void WhenActionExecuted(object? sender, EventArgs e)
      {
         // Handlers are hooked only to NotificationAction commands, so other senders are ignored.
         if (sender is not NotificationAction action) return;

         // Log on user running command
         Logger.LogInformation($"User selected '{action.Caption}' on banner '{action.Notification?.Message}'");
      }

      private void DetachBanner(BannerNotification? banner)
      {
         if (banner == null) return;

         if (banner.Action != null)
         {
            banner.Action.CommandExecuted -= WhenActionExecuted;
         }
         if (banner.Action2 != null)
         {
            banner.Action2.CommandExecuted -= WhenActionExecuted;
         }
         if (banner.Action3 != null)
         {
            banner.Action3.CommandExecuted -= WhenActionExecuted;
         }

         banner.Changed -= WhenBannerChanges;
         banner.DismissRequested -= WhenDismissRequested;
      }

      /// <summary>
      /// Handles the disposal of the notification or a specific request
      /// to remove the notification from presentation.
      /// </summary>
      /// <param name="sender">Should be <see cref="BannerNotification"/></param>
      private void WhenDismissRequested(object? sender, EventArgs e)
      {
         if (sender is not BannerNotification requestedDismiss) return;

         lock (_queueLock)
         {
            // Check if we are concerned about the notification being the current one displayed
            if (Banner != requestedDismiss) return;

            BannerNotification? nextBanner = GetNextBanner();

            // Remove attached triggers
            if (Banner != null)
            {
               // Detached only after GetNextBanner, which never returns the current banner because
               // it is not in the queue.
               DetachBanner(Banner);
            }

            Banner = nextBanner;
         }
      } 
      #endregion
   }
}

/*
 * Shows licensing requests from the licensing library to the user as toasts, modal messages or a
 * progress overlay. Toasts and alerts go to ToastNotification and UserNotification. The license,
 * device, account and trial screens are message objects shown with Show(). ShowProgress returns a
 * small private wrapper, so callers can update or hide the overlay without touching
 * ProgressMessage. The injected settings are read only to decide whether the license list applies
 * to the requested product.
 */
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.ViewModels.Licensing;
using DorneBex.Core;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Licensing.Properties;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.WebApi.Shared.Models.Enums;
namespace ELBELIA.Alta.Licensing
{
    [Injectable<INotificationService>(InjectAs.Singleton)]
    public class LicensingNotificationService : INotificationService
    {
        private readonly ILicensingSettings _licensingSettings;
        public LicensingNotificationService(ILicensingSettings licensingSettings)
        {
            _licensingSettings = licensingSettings;
        }

        public async Task ShowSuccessToast(string message)
        {
            await ToastNotification.ShowSuccess(message);
        }

        public async Task ShowWarningToast(string message)
        {
            await ToastNotification.ShowWarning(message);
        }

        public async Task ShowErrorToast(string message)
        {
            await ToastNotification.ShowError(message);
        }

        public async Task ShowLicenseList(TargetProduct targetProduct)
        {
            // Only the primary product has a license screen; for any other product the call
            // completes without showing anything.
            if (targetProduct == _licensingSettings.PrimaryProduct)
            {
                await new SelectLicenseMessage().Show();
            }
        }

        /// <summary>
        /// Reports true once the device list is shown; the screen itself deactivates the chosen device.
        /// </summary>
        public async Task<bool> ShowDeviceList(LicenseAssignment licenseAssignment)
        {
            await new SelectDeviceMessage(licenseAssignment).Show();
            return true;
        }

        /// <summary>
        /// The device screen serves one license at a time, so the first of the given licenses is shown.
        /// </summary>
        public Task<bool> ShowDeviceList(IReadOnlyList<LicenseAssignment> licenseAssignments)
            => licenseAssignments.Count > 0 ? ShowDeviceList(licenseAssignments[0]) : Task.FromResult(false);

        public async Task ShowUserAccountMenu()
        {
            await new AccountDetailsMessage().Show();
        }

        public async Task<IProgressNotification> ShowProgress(string? progressStatus = null, bool isBlocking = true)
        {
            // isBlocking is passed through unchanged, so the overlay blocks unless a caller passes
            // false.
            var progressMessage = await ProgressMessage.ShowAsync(progressStatus, null, isBlocking);

            return new ProgressNotification(progressMessage);
        }

        

        private class ProgressNotification : IProgressNotification
        {
            /// <summary>
            /// Holds the shown message for the wrapper's lifetime; Hide returns the message's own
            /// task, so callers can await its removal.
            /// </summary>
            private ProgressMessage ProgressMessage { get; }

            public ProgressNotification(ProgressMessage progressMessage)
            {
                ProgressMessage = progressMessage;
            }

            public void UpdateStatus(string status)
            {
                ProgressMessage.UpdateStatus(status);
            }

            public Task Hide()
            {
                return ProgressMessage.Hide();
            }
        }

        public async Task ShowWarningAlert(string caption, string message)
        {
            // Plain alerts carry a single button that only dismisses them.
            await UserNotification.ShowWarning(message, caption, [NotificationAction.NoOp(Resource.MessageButton_Close)]);
        }

        public async Task ShowSuccessAlert(string caption, string message)
        {
            await UserNotification.ShowSuccess(message, caption, [NotificationAction.NoOp(Resource.MessageButton_Ok)]);
        }

        public Task ShowWarningAlert(string caption, string message, string actionLabel1, string actionLabel2, Func<Task> action1, Func<Task>? action2 = null, string? noOpLabel = null)
        {
            // When the caption and message exactly match the library's device-limit texts, the
            // app's own device-limit message replaces the message text with a single Ok button,
            // and both supplied actions and their labels are dropped.
            if (
                caption == Resources.LicenseFlowManager_DeviceLimitReached &&
                message == Resources.LicenseFlowManager_DeviceLimitReachedDeactivateAnotherDevice)
            {
                return UserNotification.ShowWarning(Resource.DeviceLimitReachedMessage, caption, [
                    NotificationAction.NoOp(Resource.MessageButton_Ok),
                    ]);
            }
            // Buttons keep this order: action1, then action2 or a no-op, then the optional extra
            // no-op. With action2 null and noOpLabel "Later", the buttons are action1 and "Later",
            // and actionLabel2 goes unused. With both action2 and noOpLabel set, there are three
            // buttons.
            var actions = new List<NotificationAction>()
            {
                NotificationAction.ForAction(action1, actionLabel1, true)
            };
            if (action2 is null)
            {
                actions.Add(NotificationAction.NoOp(noOpLabel ?? actionLabel2));
            }
            else
            {
                actions.Add(NotificationAction.ForAction(action2, actionLabel2, true));
                if (noOpLabel is not null)
                {
                    actions.Add(NotificationAction.NoOp(noOpLabel));
                }
            }
            return UserNotification.ShowWarning(message, caption, actions.ToArray());
        }

        public async Task ShowTrialActivation(TargetProduct targetProduct)
        {
            await new TrialActivationMessage(targetProduct).Show();
        }
    }
}

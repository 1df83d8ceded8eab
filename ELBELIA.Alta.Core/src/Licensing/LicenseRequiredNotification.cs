/*
 * Chooses which license-required warning to show and shows it as a toast, a dialog or a banner.
 * DetermineAndShow first checks the selected license against the required scopes. If none of the
 * scopes is present, it asks the plugin validators in turn. At the first plugin that validates, it
 * shows an extended message with an action that opens license selection. In every other case it
 * shows the plain message. Show is also used by the permissions notification.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.ViewModels.Licensing;
using ELBELIA.Devices;
using DorneBex;
using DorneBex.Core;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.WebApi.Shared.Models.Enums;

namespace ELBELIA.Alta.Licensing;

public static class LicenseRequiredNotification
{
  public static async Task<Notification?> DetermineAndShow(IApplication application, IAccountManager accountManager, string notificationMessage, LicenseScope[] requiredScopes, IEnumerable<IPluginLicenseValidator> licensablePlugins, NotificationType notificationType = NotificationType.User)
  {
    // This is true only when the selected license holds none of the required scopes. A missing
    // license or token counts as not holding them, and an empty scope array is also true. Example:
    // scopes {Harvest, All} on a license with All gives false, so the plain message is shown.
    if (requiredScopes.All(scope => accountManager.PrimaryLicenseManager.SelectedLicense?.LicenseToken?.HasScope(scope) != true))
    {
      foreach (IPluginLicenseValidator licensable in licensablePlugins)
      {
        // Validators run one at a time. The first one that validates returns here, and later ones
        // are not called.
        if (await HasLicense(licensable))
        {
          return await Show($"{notificationMessage} {Properties.Resource.LicenseRequired_SelectAnotherLicense}",
                            Properties.Resource.LicenseRequired_LicenseMessage_Caption,
                            notificationType, Properties.Resource.Setting_Resources_Licenses,
                            async () => await new SelectLicenseMessage().Show());
        }
      }
    }

    // Reached when a required scope is present, when no plugin validated, or when there are no
    // plugins.
    return await Show(notificationMessage, Properties.Resource.LicenseRequired_LicenseMessage_Caption, notificationType);
  }

  /// <summary>
  /// A validator that finds no valid license for its plugin throws.
  /// </summary>
  private static async Task<bool> HasLicense(IPluginLicenseValidator licensable)
  {
    // Any exception counts as unlicensed, not only a missing license.
    try
    {
      await licensable.EnsureValidLicense();
      return true;
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// Returns the notification after it has been shown. actionMsg labels the optional action button.
  /// </summary>
  internal static async Task<Notification> Show(string msg, string caption, NotificationType type, string? actionMsg = null, Func<Task>? action = null)
  {
    switch (type)
    {
      case NotificationType.Toast:
        var toast = await ToastNotification.ShowWarning(msg, caption, action is not null ? NotificationAction.ForAction(action, actionMsg, true) : null);
        return toast;
      case NotificationType.User:
        // With an action, the dialog also gets a Cancel button that does nothing.
        var userNotification =  action is not null ? await UserNotification.ShowWarning(msg, caption, NotificationAction.ForAction(action, actionMsg, true),  NotificationAction.NoOp(Properties.Resource.Cancel_Button_Text)) : await UserNotification.ShowWarning(msg, caption);
        return userNotification;
      case NotificationType.Banner:
        // Without an action, the banner is built directly at high priority with no buttons and is
        // then shown.
        if (action is not null)
          return await BannerNotification.ShowWarning(msg, NotificationAction.ForAction(action, actionMsg, true), NotificationAction.NoOp(Properties.Resource.BannerDissmiss), priority: NotificationPriority.High);
        var banner = new BannerNotification(msg, NotificationSeverity.Warning, null, null, NotificationPriority.High);
         await banner.Show();
        return banner;
      default:
        // Any other notification type throws.
        throw new ArgumentOutOfRangeException(nameof(type), type, null);
    }
  }
}

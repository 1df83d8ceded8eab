/*
 * Extension that warns when a project user lacks permissions. It reuses the license notification
 * display and returns null when access is allowed.
 */
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.Mvvm.Notification;
using BannerNotification = DorneBex.Mvvm.Notification.BannerNotification;
using UserNotification = DorneBex.Mvvm.Notification.UserNotification;

namespace ELBELIA.Alta.Licensing;

public static class PermissionsAccessNotification
{
  public static async Task<Notification?> CheckPermissionsAndNotifyIfNecessary(
    this IProjectUser? user,
    Permissions requiredPermissions,
    string? notificationMessage = null,
    NotificationType notificationType = NotificationType.User)
  {
    var msg = notificationMessage ?? Properties.Resource.Account_No_Permissions;
    // HasFlag requires every bit of requiredPermissions. Example: Read|Write required with a role
    // granting only Read causes a notification. A null user is always notified.
    if (user is not null && user.Role.GetPermissions().HasFlag(requiredPermissions))
      return null;
    return await LicenseRequiredNotification.Show(msg, "Access Restricted", notificationType);
  }
}

using DorneBex.Mvvm.Notification;

namespace ELBELIA.Alta.Licensing;

/// <summary>
/// Represents the result of a license check along with the associated user notification.
/// </summary>
/// <param name="IsLicensed">Indicates whether the user has a valid license.</param>
/// <param name="UserNotification">Provides feedback or message to the user regarding their license status.</param>
public record LicenseCheck(bool IsLicensed, Notification? UserNotification);

/*
 * Adds a shortcut that checks the Harvest license. It passes the Harvest and All scopes, together
 * with the Harvest-specific message, to CheckLicense.
 */
using DorneBex.Mvvm.Notification;
using DorneBex.WebApi.Shared.Models.Enums;

namespace ELBELIA.Alta.Licensing;

public static class LicenseCheckerExtensions
{
    public static Task<LicenseCheck> CheckHarvestLicense(this ILicenseChecker licenseChecker, NotificationType notificationType = NotificationType.User)
    {
        return licenseChecker.CheckLicense(Properties.Resource.HarvestEnableViewModel_ActiveLicenseRequired, new[] { LicenseScope.Harvest, LicenseScope.All }, notificationType);
    }
}

using System;
using System.Threading.Tasks;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm.Notification;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.WebApi.Shared.Models.Token;

namespace ELBELIA.Alta.Messaging
{
    /// <summary>
    /// Validates if current version is supported by the target license
    /// </summary>

    public static class LicenseValidator
    {
        /// <summary>
        /// Validates if the specified version is supported by the active license
        /// </summary>
        /// <param name="buildVersion">version to validate</param>
        /// <param name="activeLicenseAssignment">A license with an active assignment</param>
        /// <returns>True if the license will allow the version. Else false</returns>
        public static bool LicenseSupportsVersion(this Version buildVersion, LicenseAssignment activeLicenseAssignment)
        {
            // Each step of this chain can be null. Any null leaves maxVersion null.
            var maxVersion = activeLicenseAssignment.LicenseToken?
                .GetApplicationSpecificData<MirusSpecificData>()?
                .ApplicationMaxVersion;

            // No maximum, or a maximum with major version 0, allows every build. Otherwise the
            // build must be at or below the maximum. For example, 2.3.1 passes against 2.4.0, and
            // 2.5.0 fails.
            return maxVersion == null || maxVersion.Major == 0 || buildVersion.CompareTo(maxVersion) <= 0;
        }

        /// <summary>
        /// Validate whether the current build version is supported with this license. If not
        /// displays a toast with information.
        /// </summary>
        /// <param name="buildVersion"></param>
        /// <param name="activeLicenseAssignment"></param>
        /// <returns>True if the license will allow the version. Else false</returns>
        public static async Task<bool> ValidateAndShowWarningToastIfNot(
            this Version buildVersion, LicenseAssignment activeLicenseAssignment)
        {
            // A token with the administration scope skips the version check.
            if (activeLicenseAssignment.LicenseToken?.HasScope(LicenseScope.Admin) ?? false)
            {
                return true;
            }

            if (buildVersion.LicenseSupportsVersion(activeLicenseAssignment))
            {
                return true;
            }

            // The format arguments are the build version, the allowed maximum, and a line break,
            // in that order. The resource text must use these placeholders in that order.
            await ToastNotification.ShowWarning(string.Format(Properties.Resource.LicenseValidator_VirsionNotAllowedWarningText,
                buildVersion.ToString(),
                activeLicenseAssignment.LicenseToken?.GetApplicationSpecificData<MirusSpecificData>()?.ApplicationMaxVersion,
                Environment.NewLine), Properties.Resource.LicenseValidator_VirsionNotAllowedWarningTitle);
            return false;
        }
    }
}

using System;
using System.Linq;
using DorneBex.Licensing.Model;
using DorneBex.WebApi.Shared.Models.Enums;

namespace ELBELIA.Alta
{
    public static class LicensingExtensions
    {
        /// <summary>
        /// Does this user have access to cloud services?
        /// </summary>
        /// <remarks>false if the account is missing or inactive, or if its selected license is perpetual and expired; otherwise true</remarks>
        public static bool HasCloudAccess(this UserAccount userAccount)
        {
            if (userAccount == null)
                return false;

            if (!userAccount.IsActive)
                return false;

            // Null when there are no assignments or none is selected.
            var selectedLicense = userAccount.LicenseAssignments?.FirstOrDefault(x => x.IsSelected);

            // A null license makes IsPerpetualAndExpiredLicense return false, so an active account
            // with no selected license has cloud access.
            if (selectedLicense!.IsPerpetualAndExpiredLicense())
                return false;

            return true;
        }

        public static bool IsPerpetualAndExpiredLicense(this LicenseAssignment license)
        {
            if (license == null)
                return false;

            if (license.State != SubscriptionState.Perpetual)
                return false;

            // The token's subscription expiry takes precedence over the assignment's own
            // expiration date.
            var tokenDate = license.LicenseToken?.SubscriptionExpirationDate ?? license.ExpirationDate;

            // Compared in UTC; a perpetual license with no date at all is never counted as
            // expired.
            if (tokenDate is DateTime expirationDate)
                return expirationDate < DateTime.UtcNow;

            return false;
        }
    }
}

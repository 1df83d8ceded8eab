/*
 * Raises TokenRefreshSucceeded after a license token refresh, handing subscribers the token's user
 * account, its license assignment and the new access token.
 */
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Subscription.EventArgs;

namespace DorneBex.Licensing.Subscription;

public sealed partial class LicenseAssignmentManager
{
    private async Task RaiseTokenRefreshSucceeded(LicenseToken licenseToken)
    {
        // With no subscribers, the access token is not parsed at all.
        if (TokenRefreshSucceeded != null)
        {
            // The token's subject is the user account it was issued to.
            var userAccountId = TokenClaimsParser.GetClaim(licenseToken.AccessToken, "sub");
            await TokenRefreshSucceeded.InvokeAsync(this, new TokenRefreshSuccededEventArgs(userAccountId, licenseToken.LicenseAssignmentId, licenseToken.AccessToken));
        }
    }
}

/*
 * Resolves the active user's license scopes and project identity from an IAccountManager. Each
 * call refreshes the active account first. A missing user gives an empty scope list or the local
 * user, and scopes come from the token of the selected license seat.
 */
using System.Collections.Immutable;
using ELBELIA.Alta.Cloud;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Subscription.Interfaces;

namespace ELBELIA.Alta;

public static class AccountManagerExtensions
{
    public static async Task<ImmutableList<string>> GetActiveUserScopes(this IAccountManager accountManager)
    {
        var user = await accountManager.RefreshActiveUserAccount();
        if (user == null)
        {
            return ImmutableList.Create<string>();
        }

        // Only the assignment flagged IsSelected counts, and a null assignment list is treated
        // like having no selected seat.
        var activeSeat = user.LicenseAssignments?.FirstOrDefault(x => x.IsSelected);
        if (activeSeat == null)
        {
            return ImmutableList.Create<string>();
        }

        return ExtractScopesFromToken(activeSeat.LicenseToken);
    }
    public static async Task<IProjectUser> GetActiveUserInfo(
        this IAccountManager accountManager,
        Role role = default)
    {
        var user = await accountManager.RefreshActiveUserAccount();
        if (user == null)
        {
            return ProjectUser.LocalUser;
        }
        return new AuthenticatedProjectUser(user, role);
    }

    private static ImmutableList<string> ExtractScopesFromToken(LicenseToken? licenseToken)
    {
        // The claim holds space-separated scopes: "read write" becomes ["read", "write"], and an
        // empty or missing claim returns an empty list.
        var claim = TokenClaimsParser.GetClaim(licenseToken?.AccessToken, "scp");
        if (!string.IsNullOrEmpty(claim))
        {
            return claim.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where(x => !string.IsNullOrEmpty(x))
                    .ToImmutableList();
        }
        return ImmutableList.Create<string>();
    }
}

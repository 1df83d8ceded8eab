using System.Threading.Tasks;
using DorneBex.Licensing.Model;

namespace DorneBex.Licensing.Services.Interfaces;

public interface IAuthenticationService
{
    /// <returns>Token</returns>
    Task<AuthenticatedUser> AuthenticateInteractiveAsync(UserAccount userAccount = null);

    /// <summary>
    /// Attempts to get the latest Azure AD B2C token for an account, refreshes when expired
    /// </summary>
    Task<AuthenticatedUser> GetTokenSilentAsync(UserAccount userAccount, bool showSignInFlowWhenUiRequired = false);

    Task LogoutUserAsync(UserAccount userAccount);

    /// <summary>
    /// For testing purposes only, allows for an easy way to make sure no tokens are cached.
    /// </summary>
    Task LogoutAllUsersAsync();
}

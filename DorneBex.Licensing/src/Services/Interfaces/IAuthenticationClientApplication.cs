/*
 * Contract over Microsoft Identity Client calls: interactive or silent token acquisition for given
 * scopes, account lookup by identifier or all at once, and account removal.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace DorneBex.Licensing.Services.Interfaces;

public interface IAuthenticationClientApplication
{
    Task<AuthenticationResult> AcquireTokenInteractive(string[] azureAdB2CScopes, string emailLoginHint = null);
    Task<AuthenticationResult> AcquireTokenSilent(string[] azureAdB2CScopes, IAccount account);
    Task<IEnumerable<IAccount>> GetAccountsAsync();
    Task<IAccount> GetAccountAsync(string identifier);
    Task RemoveAsync(IAccount account);
}

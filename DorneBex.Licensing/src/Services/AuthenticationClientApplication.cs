using DorneBex.Licensing.Exceptions;
using DorneBex.Licensing.Services.Interfaces;
using Microsoft.Identity.Client;

namespace DorneBex.Licensing.Services;

/// <summary>
/// Wrapper class for MSAL PublicClientApplication to enable dependency injection and testing
/// </summary>
public class AuthenticationClientApplication : IAuthenticationClientApplication
{
    /// <summary>
    /// the PublicClientApplication that will be used for Azure AD B2C authentication operations.
    /// </summary>
    public IPublicClientApplication PublicClientApplication { get; }

    /// <summary>
    /// Initializes an instance for the <see cref="AuthenticationClientApplication"/>
    /// </summary>
    /// <param name="publicClientApplication">the MSAL public client application to wrap</param>
    /// <exception cref="ArgumentNullException"></exception>
    public AuthenticationClientApplication(IPublicClientApplication publicClientApplication)
    {
        // Fails at construction if the wrapped client is missing, so later calls never need a null
        // check.
        this.PublicClientApplication = publicClientApplication ?? throw new ArgumentNullException(nameof(publicClientApplication));
    }

    /// <inheritdoc/>
    public async Task<AuthenticationResult> AcquireTokenInteractive(string[] azureAdB2CScopes, string? emailLoginHint = null)
    {
        var builder = this.PublicClientApplication
                            .AcquireTokenInteractive(azureAdB2CScopes);


        // The login hint is added only when an email is present, since an empty hint would
        // pre-fill nothing useful.
        if (!string.IsNullOrEmpty(emailLoginHint))
        {
            builder = builder.WithLoginHint(emailLoginHint);
        }

        // Goes through the virtual method so tests can override the embedded web view step.
        var result = await ExecuteInteractiveAuthentication(builder);
        return result!;
    }

    /// <inheritdoc/>
    public Task<AuthenticationResult> AcquireTokenSilent(string[] azureAdB2CScopes, IAccount account)
    {
        // MSAL throws MsalUiRequiredException when no cached or refreshable token exists.
        // AuthorizationFailure treats that exception as non-retryable.
        return this.PublicClientApplication.AcquireTokenSilent(azureAdB2CScopes, account)
                                            .ExecuteAsync();
    }

    /// <inheritdoc/>
    public Task<IEnumerable<IAccount>> GetAccountsAsync()
    {
        return this.PublicClientApplication.GetAccountsAsync();
    }

    /// <inheritdoc/>
    public Task<IAccount?> GetAccountAsync(string identifier)
    {
        return this.PublicClientApplication.GetAccountAsync(identifier);
    }

    /// <inheritdoc/>
    public Task RemoveAsync(IAccount account)
    {
        return this.PublicClientApplication.RemoveAsync(account);
    }

    /// <summary>
    /// Runs the interactive authentication in the embedded web view with account selection
    /// </summary>
    /// <param name="builder">the authentication parameters builder</param>
    /// <returns>The authenticated user information</returns>
    protected virtual async Task<AuthenticationResult> ExecuteInteractiveAuthentication(AcquireTokenInteractiveParameterBuilder builder)
    {
        
        // SelectAccount makes the user confirm or choose an account even when a login hint was
        // given.
        return await builder.WithUseEmbeddedWebView(true)
                            .WithPrompt(Prompt.SelectAccount)
                            .ExecuteAsync();
    }
}

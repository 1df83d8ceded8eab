/*
 * Builds the MSAL public client application from the licensing settings and hands it to the
 * library's AzureAdB2CService. The static factory runs inside the base-constructor call, so its
 * validation and token-cache binding finish before the base service is created.
 */
using DorneBex.Core;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Desktop;

namespace ELBELIA.Alta.Licensing;

/// <summary>
/// Override base AzureAdB2CService to set redirect url to requested location
/// </summary>
[Injectable<IAuthenticationService>(InjectAs.Singleton)]
public class InjectableAzureAdB2CService : AzureAdB2CService
{
    public InjectableAzureAdB2CService(ILogger<AzureAdB2CService> logger, ILicensingSettings settings, IAccountRepository accountRepository) : base(CreatePublicClientApplication(settings, accountRepository), settings, accountRepository, logger)
    {
    }

    private static IAuthenticationClientApplication CreatePublicClientApplication(ILicensingSettings settings, IAccountRepository accountRepository)
    {
        // The redirect URI and the sign-in authority are null-checked here, so a missing value
        // throws ArgumentNullException while the service is being constructed. The client id is
        // not checked.
        ArgumentNullException.ThrowIfNull(settings.AzureAdB2CRedirectUri, nameof(settings.AzureAdB2CRedirectUri));
        ArgumentNullException.ThrowIfNull(settings.AzureAdB2CAuthoritySignin, nameof(settings.AzureAdB2CAuthoritySignin));

        IPublicClientApplication pca = PublicClientApplicationBuilder.Create(settings.AzureAdB2CApplicationClientId)
            .WithRedirectUri(settings.AzureAdB2CRedirectUri)
            .WithB2CAuthority(settings.AzureAdB2CAuthoritySignin)
            .WithWindowsEmbeddedBrowserSupport().Build();
        // Binds the user token cache to the config special path, so cached tokens are kept there.
        TokenCacheHelper.Bind(pca.UserTokenCache, MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.Config));
        // Wraps the MSAL client in the library's adapter type that the base service expects.
        return new AuthenticationClientApplication(pca);

    }
}

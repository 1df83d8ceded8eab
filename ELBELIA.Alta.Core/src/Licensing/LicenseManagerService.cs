/*
 * Registers the library's license manager service and trial manager as injectable singletons. The
 * service builds its API client from the LicensingApiUrl setting.
 */
using DorneBex.Core;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Subscription.Interfaces;
using Microsoft.Extensions.Logging;


namespace ELBELIA.Alta.Licensing;

/// <summary>
/// Overridden from base 'LicenseManagerService' to inject the settings
/// </summary>
[Injectable<ILicenseManagerService>(InjectAs.Singleton)]
public class InjectableLicenseManagerService : LicenseManagerService
{
    /// <summary>
    /// new Uri throws at construction if LicensingApiUrl is null or is not a valid absolute URI.
    /// </summary>
    public InjectableLicenseManagerService(ILicensingSettings settings, ILogger<ILicenseManagerService> logger) : base(new LicenseManagerServiceApi(new Uri(settings.LicensingApiUrl)), settings, logger)
    {
    }
}

/// <summary>
/// Overridden from base 'TrialManager' to inject the dependencies
/// </summary>
[Injectable<ITrialManager>(InjectAs.Singleton)]
public class InjectableTrialManager : TrialManager
{
    /// <summary>
    /// All dependencies are passed to the base unchanged, in the same order.
    /// </summary>
    public InjectableTrialManager(IAuthenticationService authenticationService, ILicenseManagerService licenseManagerService, IAccountManager accountManager, ILogger<TrialManager> logger) : base(authenticationService, licenseManagerService, accountManager, logger)
    {
    }
}

/*
 * Adapts the library's AccountManager for dependency injection and keeps ActiveAccountMessage in
 * step with the current account. The constructor passes its services to the base and subscribes to
 * two change events. Each handler republishes ActiveAccount.
 */
using ELBELIA.Devices;
using DorneBex;
using DorneBex.Core;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Subscription.Interfaces;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Licensing;

/// <summary>
/// Override base AccountManager to use Mirus specific properties for application and token cache
/// </summary>
[Injectable<IAccountManager>(InjectAs.Singleton)]
public class InjectableAccountManager : AccountManager
{
    /// <summary>
    /// The base constructor takes these services in a different order than they are declared here,
    /// so check the order when adding or moving a parameter.
    /// </summary>
    public InjectableAccountManager(ILogger<AccountManager> logger,
        IAccountRepository accountRepository,
        IAuthenticationService authenticationService,
        ILicenseManagerService licenseManagerService,
        IMachineIdProvider machineIdProvider,
        INotificationService notificationService,
        IApplicationPlatformProvider app,
        ILicensingSettings settings, IAnalytics analytics
        ) : base(authenticationService, licenseManagerService, accountRepository, logger, machineIdProvider, app, notificationService, settings)
    {
        ActiveAccountChanged += InjectableAccountManager_ActiveAccountChanged;
        // PrimaryLicenseManager is dereferenced here, so the base constructor must have set it.
        // Switching license within the same account also republishes the account.
        PrimaryLicenseManager.SelectedLicenseChanged += InjectableAccountManager_SelectedLicenseChanged;
    }

    private void InjectableAccountManager_SelectedLicenseChanged(object? sender, AsyncEventArgs e)
    {
        ActiveAccountMessage.UpdateActiveAccount(ActiveAccount);
    }

    private void InjectableAccountManager_ActiveAccountChanged(object? sender, AsyncEventArgs e)
    {
        ActiveAccountMessage.UpdateActiveAccount(ActiveAccount);
    }
}

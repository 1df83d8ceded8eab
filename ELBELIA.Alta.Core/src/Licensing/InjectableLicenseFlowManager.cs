/*
 * Exposes the library's LicenseFlowManager as the injected ILicenseFlowManager singleton, passing
 * the constructor's services through to the base.
 */
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Core;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Subscription;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Licensing;

/// <summary>
/// Overridden from base 'LicenseFlowManager' to inject the dependencies
/// </summary>
[Injectable<ILicenseFlowManager>(InjectAs.Singleton)]
public class InjectableLicenseFlowManager : LicenseFlowManager
{
    /// <summary>
    /// The base receives the account manager first, then the trial manager, notifications, logger,
    /// settings and analytics.
    /// </summary>
    public InjectableLicenseFlowManager(ILogger<LicenseFlowManager> logger,
        IAccountManager accountManager,
        IAccountRepository accountRepository,
        ITrialManager trialManager,
        INotificationService notificationService, ILicensingSettings settings, IAnalytics analytics) : base(accountManager, trialManager, notificationService, logger, settings, analytics)
    {
    }
}

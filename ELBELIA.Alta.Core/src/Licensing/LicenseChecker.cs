/*
 * Every required scope is tested against the token of the selected license. When none is held and
 * a message is given, the enabled plugins' validator interfaces are passed on to the
 * license-required notification, and the notification it returns is handed back in the failing
 * LicenseCheck.
 */
using DorneBex.Core;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.WebApi.Shared.Models.Enums;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;

namespace ELBELIA.Alta.Licensing;

/// <summary>
/// Checks the selected license of the primary product against the scopes a feature needs. When
/// none of them is held, the license-required notification is shown, offering another license when
/// an enabled plugin reports one.
/// </summary>
[Injectable<ILicenseChecker>(InjectAs.Singleton)]
public class LicenseChecker : ILicenseChecker
{
    private readonly IApplication _application;
    private readonly IAccountManager _accountManager;
    private readonly IPluginRegistry _pluginRegistry;

    public LicenseChecker(IApplication application, IAccountManager accountManager, IPluginRegistry pluginRegistry)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _pluginRegistry = pluginRegistry ?? throw new ArgumentNullException(nameof(pluginRegistry));
    }

    public async Task<LicenseCheck> CheckLicense(string notificationMessage, LicenseScope[] requiredScopes, NotificationType notificationType = NotificationType.User)
    {
        // One held scope is enough. A missing license or token makes the test null rather than
        // true, so that scope counts as absent, and an empty scope array never passes.
        if (requiredScopes.Any(scope => _accountManager.PrimaryLicenseManager.SelectedLicense?.LicenseToken?.HasScope(scope) == true))
        {
            return new LicenseCheck(true, null);
        }

        // A null message lets a caller check without showing anything.
        if (notificationMessage is null)
        {
            return new LicenseCheck(false, null);
        }

        // Only enabled plugins count, and only their service interfaces are handed on.
        var licensablePlugins = _pluginRegistry.GetServices<IPluginLicenseValidator>(requireEnabledPlugin: true).Select(s => s.ServiceInterface);
        Notification? notification = await LicenseRequiredNotification.DetermineAndShow(_application, _accountManager, notificationMessage, requiredScopes, licensablePlugins, notificationType).ConfigureAwait(false);
        return new LicenseCheck(false, notification);
    }
}

using DorneBex.Licensing;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.WebApi.Shared.Models.Token;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Licensing;

/// <summary>
/// Plugin licences of the signed-in account's selected licence: its token, checked locally and not
/// expired, lists the codes of the plugins it covers.
/// </summary>
public sealed class PluginLicenseManager : IPluginLicenseManager
{
    private readonly IAccountManager _accountManager;
    private readonly ILogger<PluginLicenseManager> _logger;

    public PluginLicenseManager(IAccountManager accountManager, ILogger<PluginLicenseManager> logger)
    {
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // No rule gives a licence a platform, demo mode or feature, so these keep the lowest answer.
    public Platform CurrentPlatform => Platform.Default;

    public bool DemoEnabled => false;

    public async Task<IPluginLicense?> GetLicense(PluginManifest pluginManifest)
    {
        var token = _accountManager.PrimaryLicenseManager.SelectedLicense?.LicenseToken;
        if (token == null || token.IsExpired || !await _accountManager.ValidateTokenLocallyAsync(token, _logger))
        {
            return null;
        }

        var licensedPluginCodes = token.GetApplicationSpecificData<MirusSpecificData>()?.LicensedPluginCodes;
        return licensedPluginCodes?.Contains(pluginManifest.PluginToken) == true ? new PluginLicense(PluginLicenseState.Active) : null;
    }

    public async Task CheckLicenseValidity(PluginManifest pluginManifest)
    {
        if (await GetLicense(pluginManifest) == null)
        {
            throw new PluginNotLicensedException();
        }
    }

    public bool IsFeatureEnabled(string v) => false;

    private sealed record PluginLicense(PluginLicenseState PluginLicenseState) : IPluginLicense;
}

/*
 * Builds the Devices screen's items from the plugin accessor's enabled setting panel providers,
 * wrapping each in a SettingsServicesGroupListItem that shares this class's view factory, view
 * model locator, settings provider and logger factory, and takes the parent list handed to
 * CreateSettings. The base SetupViewModel calls CreateSettings only on first selection, so the
 * list is built once per instance.
 */
using DorneBex.Mvvm;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Setup;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

/// <summary>
/// The Devices setup screen: one settings group for each enabled plugin's setting panel provider, in
/// the providers' Order where they give one.
/// </summary>
public sealed class DevicesSetupViewModel : SetupViewModel
{
    private readonly IApplicationSettingsProvider _applicationSettingsProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IPluginAccessor _pluginAccessor;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;

    public DevicesSetupViewModel(IPluginAccessor pluginAccessor, IViewFactory viewFactory, IViewModelLocator viewModelLocator,
        IApplicationSettingsProvider applicationSettingsProvider, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _pluginAccessor = pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        _applicationSettingsProvider = applicationSettingsProvider ?? throw new ArgumentNullException(nameof(applicationSettingsProvider));
        _loggerFactory = loggerFactory;
    }

    public override string Title => Resource.Devices;

    /// <summary>
    /// Providers without IOrderedSettingPanelProvider sort last as int.MaxValue, and OrderBy is
    /// stable, so orders 2, none, 1, none give 1, 2, then the two unordered ones in their original
    /// order.
    /// </summary>
    protected override IReadOnlyList<ISettingPanelItem> CreateSettings(IPersistableSetupList parent) =>
        _pluginAccessor.Plugins.SettingsProviderServices.EnabledServiceInterfaces
            .OrderBy(provider => (provider as IOrderedSettingPanelProvider)?.Order ?? int.MaxValue)
            .Select(provider => new SettingsServicesGroupListItem(provider, _viewFactory, _viewModelLocator, parent, _applicationSettingsProvider, _loggerFactory))
            .ToList<ISettingPanelItem>();
}

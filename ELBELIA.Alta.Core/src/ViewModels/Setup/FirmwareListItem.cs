/*
 * Provides a setup-panel leaf for firmware updates that is shown only while the plugin interface
 * is enabled. Creating its view builds a FirmwareUpdateSetupScreen bound to a new
 * FirmwareSetupViewModel, which is given the stored firmware provider, navigation and logger
 * factory.
 */
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Setup;
using DorneBex.Mvvm;
using ELBELIA.Alta.ViewModels.Setup;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using ELBELIA.Alta.Views.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.Firmware;

namespace ELBELIA.Alta.ViewModels.Setup;

public class FirmwareListItem : SettingPanelItem
{
    public FirmwareListItem(IFirmwareInstallable firmwareProvider,
                            IEnableable pluginInterface,
                            IViewNavigation viewNavigation,
                            IViewFactory viewFactory,
                            IViewModelLocator viewModelLocator,
                            ILoggerFactory loggerFactory) : base(viewFactory, viewModelLocator, loggerFactory)
    {
        // A null firmware provider, plugin interface, navigation or logger factory throws here;
        // viewFactory and viewModelLocator go to the base unchecked.
        _firmwareProvider = firmwareProvider ?? throw new ArgumentNullException(nameof(firmwareProvider));
        _pluginInterface = pluginInterface ?? throw new ArgumentNullException(nameof(pluginInterface));
        _viewNavigation = viewNavigation ?? throw new ArgumentNullException(nameof(viewNavigation));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    public override string DisplayName => Resource.Firmware;
    public override string Name => Resource.Firmware;

    public override bool HasChildren => false;
    /// <summary>
    /// Evaluated on every read, so visibility follows the plugin's current enabled state.
    /// </summary>
    public override bool IsVisible => _pluginInterface.IsEnabled;

    /// <summary>
    /// A leaf: HasChildren is false and no child list is built.
    /// </summary>
    protected override List<ISettingPanelItem>? GetChildren() => null;

    protected override object OnCreateView()
    {
        Logger.LogDebug("Creating firmware setup screen");
        var view = ViewFactory.CreateView<FirmwareUpdateSetupScreen>();
        // Each view creation gets its own new view model.
        view.BindViewModel(new FirmwareSetupViewModel(_firmwareProvider, _viewNavigation, _loggerFactory));
        return view;
    }

    private readonly IFirmwareInstallable _firmwareProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IEnableable _pluginInterface;
    private readonly IViewNavigation _viewNavigation;
}

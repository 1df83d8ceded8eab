/*
 * Groups the provider's calibrators under a Calibration node in the settings panel. Each child is
 * a new CalibratorListItem built from a calibrator that passes the advanced filter, and every
 * child shares the plugin interface, view factory, locator and logger factory. The node is shown
 * only while the plugin interface is enabled and at least one calibrator passes the filter. Its
 * own view is a generic description page looked up by its display name.
 */
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

public class CalibrationSetupGroup : SettingPanelItem
{
    #region Constructors

    public CalibrationSetupGroup(ICalibratorProvider calibrationProvider,
                                 IEnableable pluginInterface,
                                 IDescriptionProvider descriptionProvider,
                                 ISettingsContentProvider settingsContentProvider,
                                 IViewFactory viewFactory,
                                 IViewModelLocator viewModelLocator,
                                 ILoggerFactory loggerFactory,
                                 IApplicationSettingsProvider applicationSettingsProvider = null) : base(viewFactory, viewModelLocator, loggerFactory)
    {
        _calibrationProvider = calibrationProvider;
        _pluginInterface = pluginInterface;
        _descriptionProvider = descriptionProvider;
        _settingsContentProvider = settingsContentProvider;
        // Only the logger factory is checked here, because it is handed on to every child item.
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _applicationSettingsProvider = applicationSettingsProvider;
    }

    #endregion

    #region Facades

    public override string DisplayName => Resource.Calibration;

    public override string Name => Resource.Calibration;

    public override bool HasChildren => true;

    public override bool IsVisible
    {
        get
        {
            // When the plugin is disabled, the && stops the child list from being built. Otherwise
            // every read builds a new list of items just to test whether there are any.
            return _pluginInterface.IsEnabled && GetChildren().Any();
        }
    }

    #endregion

    #region Overrides

    protected override List<ISettingPanelItem> GetChildren() =>
        _calibrationProvider.Calibrators
                            .Where(ShouldIncludeCalibrator)
                            .Select(calibrator => new CalibratorListItem(calibrator, _pluginInterface, ViewFactory, ViewModelLocator, _loggerFactory))
                            .Cast<ISettingPanelItem>()
                            .ToList();

    protected override object OnCreateView()
    {
        // Either provider may be absent, and then null is passed on for that part.
        var description = _descriptionProvider?.GetDescription(DisplayName, AltaInstanceManager.CurrentApplicationTwoLetterIsoLanguageName);
        var defaultContent = _settingsContentProvider?.GetContent(DisplayName);
        return CreateGenericDescriptionView(description, defaultContent, false);
    }

    #endregion

    #region Methods

    private bool ShouldIncludeCalibrator(ICalibrator calibrator)
    {
        if (calibrator.Advanced)
        {
            // An advanced calibrator needs the optional settings provider. With no provider the
            // result is null and the calibrator is left out, so it is included only when a
            // provider returns true.
            var developerModeEnabled = _applicationSettingsProvider?.GetDeveloperModeEnabled();
            return developerModeEnabled.HasValue && developerModeEnabled.GetValueOrDefault();
        }

        return true;
    }

    #endregion

    #region Variables

    private readonly IApplicationSettingsProvider _applicationSettingsProvider;
    private readonly ICalibratorProvider _calibrationProvider;
    private readonly IDescriptionProvider _descriptionProvider;
    private readonly ISettingsContentProvider _settingsContentProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IEnableable _pluginInterface;

    #endregion
}

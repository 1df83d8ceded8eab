/*
 * Shows one calibrator as a leaf in the settings panel. Its name becomes both Name and
 * DisplayName, and its description, if any, becomes the subtitle. Its view is a launch button
 * whose view model opens the calibrator's lightbox, built from the plugin interface.
 */
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Views.Controls;
using ELBELIA.Devices.Calibration;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

public class CalibratorListItem : SettingPanelItem
{
    #region Constructors

    public CalibratorListItem(ICalibrator calibrator, object pluginInterface, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory) : base(viewFactory, viewModelLocator, loggerFactory)
    {
        _calibrator = calibrator;
        _pluginInterface = pluginInterface;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    #endregion

    #region Facades

    public override string DisplayName => _calibrator.Name;

    public override string Name => _calibrator.Name;

    public override bool HasChildren => false;

    /// <summary>
    /// Null when the calibrator does not implement IDescriptor.
    /// </summary>
    public override string SubTitle => (_calibrator as IDescriptor)?.Description;

    #endregion

    #region Overrides

    /// <summary>
    /// A leaf item has no child list, which matches HasChildren being false.
    /// </summary>
    protected override List<ISettingPanelItem> GetChildren() => null;

    protected override object OnCreateView()
    {
        var view = ViewFactory.CreateView<ToolboxLaunchButton>();
        var lightbox = CalibratorViewModel.GetLightboxMessage(_calibrator, _pluginInterface, null);
        // The description text is the resource format filled in with DisplayName, and the logger
        // comes from the factory checked for null in the constructor.
        var viewModel = new LightboxLaunchViewModel(DisplayName, string.Format(Resource.CalibratorListItemDescriptionFormat, DisplayName), Resource.Open_Calibration_Wizard, lightbox, _loggerFactory.CreateLogger<LightboxLaunchViewModel>());
        view.BindViewModel(viewModel);
        return view;
    }

    #endregion

    #region Variables

    private readonly ICalibrator _calibrator;
    private readonly ILoggerFactory _loggerFactory;
    private readonly object _pluginInterface;

    #endregion
}

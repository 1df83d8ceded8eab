/*
 * Binds a device setting whose value is a bool; the generic base supplies typed DisplayValue and
 * Value, and SettingType reports it as Boolean.
 */
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

public class BooleanSettingViewModel : DeviceSettingViewModel<bool>
{
    public BooleanSettingViewModel(IDeviceSetting setting, IPersistableSetupList parent, IDescriptionProvider descriptionProvider, ILogger<BooleanSettingViewModel> logger) : base(setting, parent, descriptionProvider, logger)
    {
    }

    #region Overrides

    public override SettingType SettingType => SettingType.Boolean;

    #endregion
}

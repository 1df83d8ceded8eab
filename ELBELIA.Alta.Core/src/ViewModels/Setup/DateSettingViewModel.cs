/*
 * Binds a device setting whose value is a DateTime; the generic base supplies typed DisplayValue
 * and Value, and SettingType tells consumers to treat it as a date.
 */
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

public class DateSettingViewModel : DeviceSettingViewModel<DateTime>
{
    #region Constructors

    public DateSettingViewModel(IDeviceSetting setting, IPersistableSetupList parent, IDescriptionProvider descriptionProvider, ILogger<DateSettingViewModel> logger) : base(setting, parent, descriptionProvider, logger)
    {
    }

    #endregion

    #region Overrides

    public override SettingType SettingType => SettingType.Date;

    #endregion
}

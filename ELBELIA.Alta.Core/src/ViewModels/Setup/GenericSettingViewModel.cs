/*
 * Fallback setting view model with no behaviour beyond the base class; the factory chooses it for
 * settings with a DefaultPropertyValueValidator, and it reports the Generic setting type.
 */
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

public class GenericSettingViewModel : DeviceSettingViewModel
{
    public GenericSettingViewModel(IDeviceSetting setting,
                                   IPersistableSetupList? parent,
                                   IDescriptionProvider? descriptionProvider,
                                   ILogger<GenericSettingViewModel> logger) : base(setting, parent, descriptionProvider, logger)
    {
    }

    public override SettingType SettingType => SettingType.Generic;
}

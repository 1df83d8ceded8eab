/*
 * A device setting view model that reports its kind as text. All other behavior comes from the
 * base class, which gets the same setting, parent, description provider and logger.
 */
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Setup;

public class TextSettingViewModel : DeviceSettingViewModel
{
    public TextSettingViewModel(IDeviceSetting setting, IPersistableSetupList parent,
        IDescriptionProvider descriptionProvider, ILogger<TextSettingViewModel> logger)
        : base(setting, parent, descriptionProvider, logger)
    {
    }

    public override SettingType SettingType => SettingType.Text;
}

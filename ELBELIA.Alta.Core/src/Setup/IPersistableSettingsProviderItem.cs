/*
 * A setting panel item that is also a persistable setup item, exposing the settings builder behind
 * it.
 */
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.Setup
{
    public interface IPersistableSettingsProviderItem : ISettingPanelItem, IPersistableSetupItem
    {
        ISettingsBuilder Builder { get; }
    }
}

/*
 * Builds the setup tree for a setting panel provider, attaching each created item to the parent
 * list passed in. Categories and property groups of device settings become persistable items.
 * Single settings become setting view models. Through its base interfaces it also supplies
 * descriptions and content by setting name. It carries the view factory and view-model locator the
 * created items need.
 */
using DorneBex.Mvvm;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Setup
{
    public interface ISettingsBuilder : IDescriptionProvider, ISettingsContentProvider
    {
        ISettingPanelProvider Provider { get; }

        IViewFactory ViewFactory { get; }

        IViewModelLocator ViewModelLocator { get; }

        IPersistableSettingsProviderItem CreateSettingCategory(CategorizedPropertyContainer<IDeviceSetting> category, IPersistableSetupList parent);

        IPersistableSettingsProviderItem CreateSettingPropertyGroup(DevicePropertyGroup<IDeviceSetting> propertyGroup, IPersistableSetupList parent);

        /// <summary>
        /// Unlike CreateSettingPropertyGroup, this returns a plain persistable setup item rather
        /// than a settings provider item.
        /// </summary>
        IPersistableSetupItem CreateSettingPropertyGroupViewModel(DevicePropertyGroup<IDeviceSetting> devicePropertyGroup, IPersistableSetupList parent);

        IDeviceSettingViewModel CreateSettingViewModel(IDeviceSetting setting, IPersistableSetupList parent);
    }

}

using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Setup;

/// <summary>
/// Presents one property group as a name and a list of property view models for display.
/// </summary>
public sealed class InfoPropertyGroupViewModel : ViewModelBase
{
    public InfoPropertyGroupViewModel(DevicePropertyGroup<IDeviceProperty> propertyGroup, IDescriptionProvider? descriptions)
    {
        _propertyGroup = propertyGroup ?? throw new ArgumentNullException(nameof(propertyGroup));
        // ToList builds the view models once here, so properties added to the group later are not
        // shown.
        Properties = _propertyGroup.Properties.Select(property => new DevicePropertyViewModel(property, descriptions)).ToList();
    }

    /// <summary>
    /// Falls back to GroupName when no display name is set.
    /// </summary>
    public string GroupName => _propertyGroup.GroupDisplayName ?? _propertyGroup.GroupName;
    public IList<DevicePropertyViewModel> Properties { get; }

    private readonly DevicePropertyGroup<IDeviceProperty> _propertyGroup;
}

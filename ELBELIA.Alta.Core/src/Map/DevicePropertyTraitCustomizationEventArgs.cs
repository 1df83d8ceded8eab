using System;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Map;

/// <summary>
/// Use this method to let the user customize the display name of
/// singular trait properties within the deivce
/// </summary>
public class DevicePropertyTraitCustomizationEventArgs : EventArgs
{
    /// <summary>
    /// DisplayName and Name start as copies of the device property's values and can then be changed
    /// by handlers.
    /// </summary>
    public DevicePropertyTraitCustomizationEventArgs(IDeviceProperty deviceProperty)
    {
        DeviceProperty = deviceProperty;
        DisplayName = deviceProperty.DisplayName;
        Name = deviceProperty.Name;
    }

    public IDeviceProperty DeviceProperty
    {
        get;
    }

    public string DisplayName
    {
        get;
        set;
    }

    /// <summary>
    /// A handler sets Handled to signal that it has dealt with the customization.
    /// </summary>
    public bool Handled
    {
        get;
        set;
    }

    public bool IsRepetitive
    {
        get;
        set;
    }

    public string Name
    {
        get;
        set;
    }
}

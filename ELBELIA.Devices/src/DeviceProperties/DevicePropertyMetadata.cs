/*
 * Holds the display name, optional description and advanced flag for a device property. Every
 * constructor funnels into the (displayName, advanced) one, which rejects a null display name;
 * description may stay null.
 */
using System;

namespace ELBELIA.Devices.DeviceProperties;

public class DevicePropertyMetadata
{
    public DevicePropertyMetadata(string displayName)
        : this(displayName, false)
    { }

    public DevicePropertyMetadata(string displayName, string description)
        : this(displayName, description, false)
    { }

    public DevicePropertyMetadata(string displayName, string description, bool advanced)
        : this(displayName, advanced)
    {
        Description = description;
    }

    public DevicePropertyMetadata(string displayName, bool advanced)
    {
        DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
        Advanced = advanced;
    }

    public bool Advanced { get; set; }

    ///<summary>
    /// Property description
    ///</summary>
    public string Description { get; set; }

    public string DisplayName { get; set; }
}

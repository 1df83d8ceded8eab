/*
 * Event data pairing a device property with its raw value; a handler may set NewValue and mark
 * Handled, while Property and RawValue stay fixed.
 */
#nullable enable

using System;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

public class CoercePropertyValueEventArgs : EventArgs
{
    public CoercePropertyValueEventArgs(IDeviceProperty property, object? rawValue)
    {
        Property = property;
        RawValue = rawValue;
    }

    /// <summary>
    /// Defaults to false.
    /// </summary>
    public bool Handled
    {
        get;
        set;
    }

    public object? NewValue
    {
        get;
        set;
    }

    public IDeviceProperty Property
    {
        get;
    }

    public object? RawValue
    {
        get;
    }
}

/*
 * Event data for a device change, carrying added and removed flags and the object that raised it.
 */
#nullable enable

using System.Diagnostics.CodeAnalysis;

namespace ELBELIA.Devices;

public class DeviceChangedEventArgs : AsyncEventArgs
{
    /// <summary>
    /// [NotNull] only guides nullable analysis; sender is stored without a runtime null check.
    /// </summary>
    public DeviceChangedEventArgs(bool deviceAdded, bool deviceRemoved, [NotNull] object sender)
    {
        DeviceAdded = deviceAdded;
        DeviceRemoved = deviceRemoved;
        Sender = sender;
    }

    public bool DeviceAdded { get; }

    public bool DeviceRemoved { get; }

    public object Sender { get; }
}

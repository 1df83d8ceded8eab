/*
 * Declares device state notifications for disabled, enabled, halted and resumed states, plus a
 * busy flag paired with its own change event.
 */
using System;
using ELBELIA.Devices;

namespace ELBELIA.Plugins.Listeners
{
    /// <summary>
    /// A basic device connection listener.
    /// </summary>
    public interface IDeviceConnectionListener
    {
        event EventHandler<DisabledEventArgs> DeviceDisabled;
        event EventHandler<EnabledEventArgs> DeviceEnabled;
        event EventHandler<HaltedEventArgs> DeviceHalted;
        /// <summary>
        /// Resumed and busy-changed events carry no event data, unlike the disabled, enabled and
        /// halted events.
        /// </summary>
        event EventHandler DeviceResumed;
        event EventHandler IsDeviceBusyChanged;

        bool IsDeviceBusy { get; }
    }
}

/*
 * Event data for a tare warning: the tare value, the device property and the name of its owner.
 */
using System;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices
{
    public class TareWarningEventArgs : EventArgs
    {
        public TareWarningEventArgs(double tareValue, IDeviceProperty deviceProperty, string propertyOwner)
        {
            TareValue = tareValue;
            DeviceProperty = deviceProperty;
            PropertyOwner = propertyOwner;
        }

        public IDeviceProperty DeviceProperty { get; set; }

        /// <summary>
        /// The constructor does not set this flag, so it stays false until someone assigns it.
        /// </summary>
        public bool IsMaxTare { get; set; }

        public string PropertyOwner { get; set; }

        public double TareValue { get; set; }
    }
}

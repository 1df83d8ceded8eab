namespace ELBELIA.Devices.DeviceProperties
{
    /// <summary> Identifies a device property and the value that it should have assigned (or last was assigned) to it. </summary>
    /// <param name="Property">The device property instance that is to be captured as well as assigned the <paramref name="Value" />.</param>
    /// <param name="Value">The value that is to be assigned to the <paramref name="Property" />.</param>
    /// <see cref="DevicePropertyIdentifier" />
    public record DevicePropertyValueCapture(IDeviceProperty Property, object? Value)
    {
        /// <summary>
        /// Gets the units of the captured property.
        /// </summary>
        public DevicePropertyUnits Units => Property.DevicePropertyUnits;
    }
}

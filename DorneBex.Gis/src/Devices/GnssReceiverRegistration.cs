/*
 * Pairs a receiver implementation type with an optional device-name hint regex string; the hint
 * stays settable after construction.
 */
namespace DorneBex.Gis.Devices;

public class GnssReceiverRegistration
{
    public GnssReceiverRegistration(Type gnssReceiverType, string deviceNameHintRegex = null)
    {
        GnssReceiverType = gnssReceiverType;
        DeviceNameHintRegex = deviceNameHintRegex;
    }
    public Type GnssReceiverType { get; }
    public string? DeviceNameHintRegex { get; set; }
}

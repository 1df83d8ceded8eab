/*
 * Pairs a device module with the firmware version detected on it.
 */
namespace ELBELIA.Devices.Firmware
{
    public record FirmwareVersionDetectionResult(IDeviceModule Module, FirmwareVersion DetectedVersion);
}

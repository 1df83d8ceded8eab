/*
 * Exception type with the three standard constructors; it derives directly from Exception, not
 * from FirmwareUpdateException, so catch it separately.
 */
namespace ELBELIA.Devices.Firmware
{
    using System;

    public class InvalidFirmwareException : Exception
    {
        public InvalidFirmwareException()
        {
        }

        public InvalidFirmwareException(string message) : base(message)
        {
        }

        public InvalidFirmwareException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

/*
 * Exception type with the three standard constructors; it derives directly from Exception, so
 * handlers for FirmwareUpdateException do not catch it.
 */
namespace ELBELIA.Devices.Firmware
{
    using System;

    public class IncompatibleFirmwareException : Exception
    {
        public IncompatibleFirmwareException()
        {
        }

        public IncompatibleFirmwareException(string message) : base(message)
        {
        }

        public IncompatibleFirmwareException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

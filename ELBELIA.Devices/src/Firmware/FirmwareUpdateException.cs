/*
 * Exception for failed firmware updates; FirmwareUpdateRequiredException derives from it, so
 * catching this type also catches that one.
 */
namespace ELBELIA.Devices.Firmware
{
    using System;

    public class FirmwareUpdateException : Exception
    {
        public FirmwareUpdateException()
        {
        }

        public FirmwareUpdateException(string message) : base(message)
        {
        }

        public FirmwareUpdateException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

/*
 * Immutable snapshot of one module's update progress and status, with an optional error.
 */
namespace ELBELIA.Devices.Firmware
{
    using System;

    public class FirmwareUpdateProgress
    {
        public FirmwareUpdateProgress(double moduleProgress, FirmwareUpdateStatus status)
        {
            Progress = moduleProgress;
            Status = status;
        }

        /// <summary>
        /// An error snapshot reports zero progress and Error status.
        /// </summary>
        public FirmwareUpdateProgress(Exception error) : this(0.0, FirmwareUpdateStatus.Error)
        {
            Error = error;
        }

        public Exception Error { get; }

        public double Progress { get; }

        public FirmwareUpdateStatus Status { get; }
    }
}

/*
 * Event data for firmware update progress: an overall status plus an immutable map from each
 * module to its latest progress snapshot.
 */
namespace ELBELIA.Devices.Firmware
{
    using System;
    using System.Collections.Immutable;

    public class FirmwareUpdatingEventArgs : AsyncEventArgs
    {
        public FirmwareUpdatingEventArgs(FirmwareUpdateStatus overallStatus,
            ImmutableDictionary<IDeviceModule, FirmwareUpdateProgress> moduleProgress)
        {
            OverallStatus = overallStatus;
            ModuleProgress = moduleProgress;
        }

        /// <summary>
        /// The error form sets OverallStatus to Error and keeps the per-module progress alongside
        /// the exception.
        /// </summary>
        public FirmwareUpdatingEventArgs(Exception error,
            ImmutableDictionary<IDeviceModule, FirmwareUpdateProgress> moduleProgress)
            : this(FirmwareUpdateStatus.Error, moduleProgress)
        {
            Error = error;
        }

        public Exception Error { get; }

        public ImmutableDictionary<IDeviceModule, FirmwareUpdateProgress> ModuleProgress { get; }

        public FirmwareUpdateStatus OverallStatus { get; }
    }
}

/*
 * Firmware update exception that carries the installer, the modules found incompatible (each with
 * its detected version) and the required version, so a handler has what it needs to act. The three
 * constructors differ only in their message and inner exception.
 */
namespace ELBELIA.Devices.Firmware
{
    using System;
    using System.Collections.Immutable;

    public class FirmwareUpdateRequiredException : FirmwareUpdateException
    {
        /// <summary>
        /// Without a message, the base exception falls back to its default message text.
        /// </summary>
        public FirmwareUpdateRequiredException(IFirmwareInstaller installer,
            ImmutableList<FirmwareVersionDetectionResult> incompatibleModules, FirmwareVersion requiredVersion)
        {
            Installer = installer;
            IncompatibleModules = incompatibleModules;
            RequiredVersion = requiredVersion;
        }

        public FirmwareUpdateRequiredException(IFirmwareInstaller installer,
            ImmutableList<FirmwareVersionDetectionResult> incompatibleModules, FirmwareVersion requiredVersion,
            string message)
            : base(message)
        {
            Installer = installer;
            IncompatibleModules = incompatibleModules;
            RequiredVersion = requiredVersion;
        }

        public FirmwareUpdateRequiredException(IFirmwareInstaller installer,
            ImmutableList<FirmwareVersionDetectionResult> incompatibleModules, FirmwareVersion requiredVersion,
            string message, Exception innerException)
            : base(message, innerException)
        {
            Installer = installer;
            IncompatibleModules = incompatibleModules;
            RequiredVersion = requiredVersion;
        }

        /// <summary>
        /// Each entry pairs a module with the version detected on it.
        /// </summary>
        public ImmutableList<FirmwareVersionDetectionResult> IncompatibleModules { get; }

        public IFirmwareInstaller Installer { get; }

        public FirmwareVersion RequiredVersion { get; }
    }
}

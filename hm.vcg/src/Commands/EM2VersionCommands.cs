/*
 * Reads the EM2 firmware version as three integer parts and exposes it as one cached Version
 * property. The property's query calls RetrieveVersion, which reads the major, minor and patch
 * subindices in turn; each reply stores its part in a pending field, and the combined Version is
 * set once all three reads return. InvalidateMoistureProperties adds the property to or removes it
 * from the sensor info grouping depending on whether the moisture sensor type is EM.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>
    ///     Class for retrieving and caching version information for the EM2 module.
    /// </summary>
    public class EM2VersionCommands : SDOCommand<IH2GrainGage, Sdo.SoftwareVersion>
    {
        /// <summary>
        /// Staging fields written by ProcessSdoReply and read only after all three reads finish, so
        /// the Version is built from one complete set.
        /// </summary>
        private int _pendingMajor;
        private int _pendingMinor;
        private int _pendingPatch;

        public EM2VersionCommands(IH2GrainGage grainGage, ILoggerFactory loggerFactory)
            : base(Sdo.EM2Info, VCG.GetKernelCommandKey(23, Sdo.EM2Info), grainGage, loggerFactory)
        {
            // Registered against the MajorVersion subindex, with a query that calls
            // RetrieveVersion with its default, so cached values are reused.
            Version = RegisterProperty<Version>(Sdo.SoftwareVersion.MajorVersion, "EM2 Version",
                    Resources.EM2VersionCommands_EM2VersionCommands_EM2_Firmware_Version, queryFunc: () => RetrieveVersion())
                .AsInfo(ReservedPropertyGroupings.SensorInfo);
        }

        public DeviceProperty<Version> Version { get; set; }

        public void InvalidateMoistureProperties(MoistureSensorType type)
        {
            // Only the EM sensor type keeps the version visible; any other type removes it.
            var isEM = type == MoistureSensorType.EM;

            // No diagnostic groupings are passed, so this call can remove a diagnostic
            // registration but never add one.
            SetRegistered(Version, isEM, null, new[] { ReservedPropertyGroupings.SensorInfo });
        }

        protected override ValueTask ProcessSdoReply(CanDataReceivedEventArgs args)
        {
            // Each part is decoded as a 32-bit integer from offset 0; a subindex other than the
            // three parts throws.
            switch ((Sdo.SoftwareVersion)args.Data.SubIndex)
            {
                case Sdo.SoftwareVersion.MajorVersion:
                    _pendingMajor = EndianAwareBitConverter.ToInt32(args.Data.Data, 0);
                    break;
                case Sdo.SoftwareVersion.MinorVersion:
                    _pendingMinor = EndianAwareBitConverter.ToInt32(args.Data.Data, 0);
                    break;
                case Sdo.SoftwareVersion.PatchVersion:
                    _pendingPatch = EndianAwareBitConverter.ToInt32(args.Data.Data, 0);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The reply completes the command and is marked handled only while IsPending is true;
            // otherwise a default, already finished ValueTask is returned.
            if (IsPending)
            {
                args.Handled = true;
                return CompleteCommand();
            }

            return default;
        }

        /// <summary>
        ///     Retrieves the version of the sensor (if available).
        /// </summary>
        /// <param name="forceRefresh">
        ///     Value indicating whether to clear the cached version if there is one from previous
        ///     communications.
        /// </param>
        private async Task RetrieveVersion(bool forceRefresh = false)
        {
            // A non-null cached Version skips all device traffic unless forceRefresh is set.
            if (!forceRefresh && Version.Value != null)
                return;

            // Reads run one at a time in major, minor, patch order, each awaited before the next,
            // so the pending fields are filled in turn.
            foreach (var command in new[]
            {
                Sdo.SoftwareVersion.MajorVersion,
                Sdo.SoftwareVersion.MinorVersion,
                Sdo.SoftwareVersion.PatchVersion
            })
            {
                await Read(command);
            }

            // Combines the staged parts, e.g. replies 2, 1 and 0 give version 2.1.0.
            await Version.SetValueAsync(new Version(_pendingMajor, _pendingMinor, _pendingPatch)).ConfigureAwait(false);
        }

        private void SetRegistered(DeviceProperty property, bool registered,
            DevicePropertyGrouping[]? diagnosticGroupings,
            DevicePropertyGrouping[]? infoGroupings)
        {
            // Does nothing unless the device is a ComponentContainer.
            if (Device is ComponentContainer cc)
            {
                // Each registration is changed only when it differs from the requested state, so
                // repeated calls with the same value leave it as it is.
                if (cc.HasDiagnostic(property) && !registered)
                {
                    cc.UnregisterDiagnostic(property, diagnosticGroupings);
                }
                else if (!cc.HasDiagnostic(property) && registered && diagnosticGroupings is { Length: > 0 })
                {
                    // Adding requires a non-empty grouping array; a null or empty array leaves the
                    // property unregistered.
                    property.AsDiagnostic(diagnosticGroupings);
                }

                if (cc.HasInfo(property) && !registered)
                {
                    cc.UnregisterInfo(property, infoGroupings);
                }
                else if (!cc.HasInfo(property) && registered && infoGroupings is { Length: > 0 })
                {
                    property.AsInfo(infoGroupings);
                }
            }
        }
    }
}

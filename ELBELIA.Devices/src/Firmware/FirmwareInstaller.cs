/*
 * Base for firmware installers that keeps a list of search directories and a map from firmware
 * version to file path; reading versions, installing and checking requirements are left to
 * subclasses. Each new search path starts a full rescan of all paths, which hands every matching
 * file to GetFirmwareVersion and keys the file by the version returned. AvailableVersions copies
 * that map's keys, and the two events are raised through the protected Raise methods.
 */
namespace ELBELIA.Devices.Firmware
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.IO;
    using System.Threading.Tasks;
    using DotNext.Threading;
    using ELBELIA.Devices.Firmware;
    using Microsoft.Extensions.Logging;

    public abstract class FirmwareInstaller : IFirmwareInstaller
    {
        private readonly IList<string> _searchPaths;

        protected FirmwareInstaller(IDevice parentDevice, FirmwareVersionRequirement versionRequirement,
            ILoggerFactory loggerFactory)
        {
            ParentDevice = parentDevice ?? throw new ArgumentNullException(nameof(parentDevice));
            VersionRequirement = versionRequirement ?? throw new ArgumentNullException(nameof(versionRequirement));
            // The logger category comes from the runtime type, so each subclass logs under its own
            // name.
            Logger = loggerFactory.CreateLogger(GetType());

            _searchPaths = new List<string>();
        }

        public virtual event EventHandler<AsyncCancelEventArgs> FirmwareUpdateStarting;

        public virtual event EventHandler<FirmwareUpdatingEventArgs> FirmwareUpdating;

        /// <summary>
        /// Builds a new list on each call, so callers can change it without touching the map.
        /// </summary>
        public IList<FirmwareVersion> AvailableVersions => new List<FirmwareVersion>(FirmwareVersions.Keys);

        public abstract string FirmwareFilePrefix { get; }

        public abstract string FirmwareFileExtension { get; }

        public abstract string FirmwareName { get; }

        public IDevice ParentDevice { get; }

        public abstract IList<IDeviceModule> ModulesWithFirmware { get; }

        /// <summary>
        /// Stays null until the first search path is added or a subclass assigns it.
        /// </summary>
        protected internal Dictionary<FirmwareVersion, string> FirmwareVersions { get; set; }

        public FirmwareVersionRequirement VersionRequirement { get; protected set; }

        protected ILogger Logger { get; }

        public abstract FirmwareVersion GetFirmwareVersion(string firmwarePath);

        public abstract Task<FirmwareVersion> GetInstalledVersion(IDeviceModule module);

        public virtual string GetModuleName(IDeviceModule module) => module.DisplayName;

        public abstract Task Install(FirmwareVersion version);

        public abstract Task Install(FirmwareVersion version, IReadOnlyList<IDeviceModule> modules);

        public abstract Task Install(string firmwarePath, IReadOnlyList<IDeviceModule> modules);

        public abstract Task Install(string firmwarePath);

        public void AddSearchPath(string path)
        {
            // A path already listed, compared as an exact string, is ignored and causes no rescan.
            if (!_searchPaths.Contains(path))
            {
                _searchPaths.Add(path);
                FindFirmware();
            }
        }

        public abstract Task<bool> ModuleHasVersion(IDeviceModule module, FirmwareVersion firmwareVersion);

        protected void FindFirmware()
        {
            // The map is rebuilt from scratch, so versions from files that have since disappeared
            // are dropped.
            FirmwareVersions = new Dictionary<FirmwareVersion, string>();

            foreach (string path in _searchPaths)
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                {
                    // Example: prefix "fw" and extension ".bin" give the pattern "fw*.bin", and an
                    // empty prefix gives "*.bin".
                    string fileSearch = !string.IsNullOrEmpty(FirmwareFilePrefix)
                        ? $"{FirmwareFilePrefix}*{FirmwareFileExtension}"
                        : $"*{FirmwareFileExtension}";

                    // Only files directly in the directory are listed, not files in its
                    // subdirectories.
                    string[] fwFiles = Directory.GetFiles(path, fileSearch);
                    foreach (string file in fwFiles)
                    {
                        try
                        {
                            FirmwareVersion firmwareVersion = GetFirmwareVersion(file);

                            // Versions compare by number, build time and release type, so two
                            // files that differ only in build time are both kept.
                            if (!FirmwareVersions.ContainsKey(firmwareVersion))
                            {
                                FirmwareVersions.Add(firmwareVersion, file);
                            }
                            else if (FirmwareVersions[firmwareVersion] != file)
                            {
                                // When the same version appears in several files, the one found
                                // last wins, following search-path order.
                                Logger.LogWarning("Changing firmware filepath for {Version} from {FirmwareVersion} to {Path}", firmwareVersion,FirmwareVersions[firmwareVersion], file);
                                FirmwareVersions[firmwareVersion] = file;
                            }
                        }
                        catch (Exception e)
                        {
                            // A file whose version cannot be read is logged and skipped, so one
                            // bad file does not stop the scan.
                            Logger.LogWarning("Could not determine version from firmware file path from {Path}. Reason: {Exception}",
                                file,
                                e.Message);
                        }
                    }
                }
            }
        }
        public abstract Task ValidateFirmwareVersionRequirement(ImmutableList<IDeviceModule> modulesToIgnoreIfMissing, int timeout);

        protected virtual async Task RaiseFirmwareUpdateStarting(AsyncCancelEventArgs args)
        {
            await FirmwareUpdateStarting.InvokeAsync(this, args);
        }

        protected virtual async Task RaiseFirmwareUpdating(FirmwareUpdatingEventArgs args)
        {
            await FirmwareUpdating.InvokeAsync(this, args);
        }
    }
}

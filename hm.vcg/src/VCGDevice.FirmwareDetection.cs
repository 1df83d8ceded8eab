using ELBELIA.Devices.DeviceProperties;
using System;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.Firmware;
using System.Collections.Immutable;
using System.Reactive.Linq;
using ELBELIA.Devices.VCG.Properties;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// Base class for a VCG device
/// </summary>
public abstract partial class VCGDevice : PlotCollector, IVCGDevice {
	/// <summary>
	/// Checks the firmware of the actuator modules and requests an update for those that are not compatible.
	/// </summary>
	/// <returns></returns>
	/// <exception cref="FirmwareUpdateRequiredException">The firmware is not compatible</exception>
	/// <exception cref="System.InvalidOperationException">No actuator modules are present or they require different firmware</exception>
	private async Task GetFirmwareDetectionResults() {
		// Only modules whose reported version fails their own requirement are kept; a null
		// FirmwareVersion passes a null version to IsSatisfiedBy.
		var results = ActuatorModules
			.Where(m => !GetFirmwareVersionRequirement(m).IsSatisfiedBy(m.FirmwareVersion?.Version))
			.ToList();
		// Modules with no version or a major version of 0 are asked again through the legacy query
		// before the update is requested.
		foreach (var result in results.Where(m => m.FirmwareVersion == null || m.FirmwareVersion.Version.Major == 0))
			await result.FirmwareInfo.RetrieveFirmwareVersionLegacy().ConfigureAwait(false);
		// This check runs after the legacy queries, so with no modules those queries simply did
		// not run.
		if (ActuatorModules.Count == 0)
			throw new InvalidOperationException("No actuator modules are connected.");

		// The device is disabled before the exception below is thrown, so the update starts from a
		// disabled device.
		await DisableOnFirmwareUpdate().ConfigureAwait(false);
		// Distinct compares the requirement objects, so equal requirements must compare equal to
		// count as one.
		var requiredVersions = results.Select(GetFirmwareVersionRequirement).Distinct().ToArray();
		if (requiredVersions.Length > 1)
			throw new InvalidOperationException("The modules require different firmware versions.");

		// First throws when results is empty, so this method assumes at least one module failed
		// its requirement.
		var firmwareInstaller = results.Select(GetFirmwareInstaller).First();

		// This method never returns normally; the update request travels to the caller as this
		// exception.
		throw new FirmwareUpdateRequiredException(firmwareInstaller,
			results.Select(m => new FirmwareVersionDetectionResult(m, m.FirmwareVersion))
				.ToImmutableList(),
			firmwareInstaller.VersionRequirement.RequiredVersion);
	}

	/// <summary>
	/// Sends a reset command to the module scan controller.
	/// </summary>
	public virtual async Task<bool> ResetScanController(bool sendReset = true) {
		if (sendReset)
			await DspModule.ResetNode.ResetViaSdo().ConfigureAwait(false);

		// The half second wait runs even when no reset is sent.
		await Task.Delay(500).ConfigureAwait(false);

		return true;
	}
}

using ELBELIA.Devices.Firmware;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// Extensions for <see cref="BuildType"/>
/// </summary>
public static class BuildTypeExtensions {
	/// <summary>
	/// Maps a build type to the matching firmware release type.
	/// </summary>
	/// <param name="buildType">The build designation of the firmware.</param>
	/// <returns>The release type of the firmware.</returns>
	public static FirmwareReleaseType ToReleaseType(this BuildType buildType) {
		FirmwareReleaseType releaseType;
		// Several build types share one release type, so the mapping cannot be reversed to a
		// single build type.
		switch (buildType) {
			case BuildType.ReleaseToManufacturing:
				releaseType = FirmwareReleaseType.Release;
				break;
			case BuildType.Debug:
			case BuildType.NonRelease:
				releaseType = FirmwareReleaseType.Development;
				break;
			case BuildType.AlphaTest:
				releaseType = FirmwareReleaseType.Alpha;
				break;
			case BuildType.BetaTest:
			case BuildType.ReleaseCandidate:
				releaseType = FirmwareReleaseType.Beta;
				break;
			// Any other value, including undefined numbers cast from the info tag, maps to
			// Unknown.
			default:
				releaseType = FirmwareReleaseType.Unknown;
				break;
		}

		return releaseType;
	}
}

namespace DorneBex.DataSync;

/// <summary>
/// Request to check whether a client version is compatible.
/// </summary>
public record VersionCheckRequest(
	string ClientVersion,
	PlatformType PlatformType,
	string? ClientId = null,
	string? SubscriptionId = null
);
public record VersionCheckResponse(bool Compatible, VersionInformation Info);

/// <summary>
/// Minimum versions are kept per platform as plain strings. Nothing here parses them or compares
/// them with ClientVersion.
/// </summary>
public record VersionInformation(string CurrentVersion, string MinAndroidVersion, string MinWindowsVersion);

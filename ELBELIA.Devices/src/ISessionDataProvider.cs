using System.Collections.Generic;

namespace ELBELIA.Devices;

/// <summary>
/// Provides an interface for "Pollable" device data containers
/// </summary>
public interface ISessionDataProvider
{
	/// <summary>
	/// Gets a name for the device providing session data
	/// </summary>
	string SessionProviderName { get; }

	/// <summary>
	/// Gets if session data is enabled
	/// </summary>
	bool IsSessionDataEnabled { get; }

	/// <summary>
	/// Gets a dictionary of session data labels (keys) and values (values) from a single session data provider
	/// </summary>
	IReadOnlyDictionary<string, object> GetSessionData();
}

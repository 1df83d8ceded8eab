using System;

namespace ELBELIA.Devices;

/// <summary>
/// Helper class for obserever constants with respect to the ELBELIA suite of devices.
/// </summary>
public static class Observer
{
    /// <summary>
    /// The observer number for a stand-alone unit.
    /// </summary>
	public const int Single = 1;

	/// <summary>
	/// The observer number for a classic unit.
	/// </summary>
	public const int Classic = 1;

	/// <summary>
	/// The observer number for left/unit A.
	/// </summary>
	public const int Left = 1;

	/// <summary>
	/// The observer number for right/unit B.
	/// </summary>
	public const int Right = 2;
}

using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Defines the interface implementation for ELBELIA Grain Gage device (Classic Intelliagin ELBELIA) glean mode eligibility.
/// </summary>
public interface IHMGleanable
{
	/// <summary>
	/// Handles when glean mode has been entered.
	/// </summary>
	event EventHandler GleanStarted;

	/// <summary>
	/// Handles when glean mode has been exited.
	/// </summary>
	event EventHandler GleanStopped;

	/// <summary>
	/// Gets a value indicating whether the glean mode is currently active.
	/// </summary>
	bool IsGleanModeActive { get; }

	/// <summary>
	/// Enters glean mode.
	/// </summary>
	Task EnterGlean();

	/// <summary>
	/// Exits glean mode.
	/// </summary>
	Task ExitGlean();
}

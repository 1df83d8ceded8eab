using System;

namespace ELBELIA.Devices;

/// <summary>
/// Defines behavior for devices which raise and support sub-cycle events
/// </summary>
public interface ISubCycleDevice
{
	/// <summary>
	/// Gets the number of the current sub-cycle
	/// </summary>
	int CurrentSubCycle { get; }

	/// <summary>
	/// Gets the maximum sub-cycle count
	/// </summary>
	int MaxSubCycleCount { get; }

	/// <summary>
	/// Raised when a sub-cycle has completed
	/// </summary>
	event EventHandler<SubCycleEventArgs> SubCycleCompleted;

	/// <summary>
	/// Raised when a sub-cycle has started
	/// </summary>
	event EventHandler<SubCycleEventArgs> SubCycleStarted;
}

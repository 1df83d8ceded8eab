using ELBELIA.Devices.DeviceProperties;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Defines behavior for a Lock-Attachable device supporting the triple test weight
/// </summary>
public interface IGrainGageAttachment : IPlotCollectorAttachment, ICollectionAware
{
	/// <summary>
	/// Gets the current lock asserted state for this instance.
	/// </summary>
	CycleLock LockAsserted { get; }

	/// <summary>
	/// Handles when the lock asserted state of the device has changed.
	/// </summary>
	event EventHandler<CycleLock> LockAssertionChanged;

	/// <summary>
	/// Provides logic for a device response to a query for cycle data.
	/// </summary>
	/// <param name="data">The data.</param>
	/// <returns>a task with the result of the method.</returns>
	Task OnDataRetrieved(GrainGageCycleData data);
}

using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Provides a collector-device interface which can make use of raw and computed collected data and offers features
/// for invoking collection tasks for the device.
/// </summary>
public interface IPlotCollectorAttachment : IDevice, ICollectionAware
{
	/// <summary>
	/// Attaches this instance to a collector functionality provider.
	/// </summary>
	/// <param name="collector">The <see cref="IPlotCollector"/> which provides collection capabilities.</param>
	Task AttachToCollector(IPlotCollector collector);

	/// <summary>
	/// Completes the cycle.
	/// </summary>
	/// <param name="observer">The device instance obserever.</param>
	/// <param name="cycle">The works strip.</param>
	/// <param name="completedCycles">The collection completed strips.</param>
	/// <param name="flush">Indication whether the cycle is about to be flushed.</param>
	Task CompleteCycle(int observer, int cycle, int completedCycles, bool flush);

	/// <summary>
	/// Performs the post plot complete activities.
	/// </summary>
	/// <param name="observer">The device instance number.</param>
	/// <param name="currentCycle">The completed cycle.</param>
	/// <param name="completedCycles">The completed cycles.</param>
	Task CompletePlot(int observer, int currentCycle, int completedCycles);

	/// <summary>
	/// Completes the attachment by clearing out any and all references to a device and the collector device
	/// </summary>
	Task DetachFromCollector(IPlotCollector collector);

	/// <summary>
	/// Handles the plot collector's handling of a phone enter press.
	/// </summary>
	Task HandleEnterPress();

	/// <summary>
	/// Handles logic when triggered by a cycle lifecycle event of its host collector.
	/// </summary>
	/// <param name="observer">The device instance number.</param>
	/// <param name="cycle">The device cycle.</param>
	/// <param name="completedCycles">The completed cycles.</param>
	/// <param name="flush">Indication if the cycle is about to be flushed.</param>
	Task PostCycleHook(int observer, int cycle, int completedCycles, bool flush);

	/// <summary>
	/// Run any post plot collection work that must be performed before plot cycle objects/responses are flushed.
	/// </summary>
	/// <param name="observer">The device instance number.</param>
	/// <param name="currentCycle">The current work strip.</param>
	/// <param name="completedCycles">The applicable  completed cycles.</param>
	Task PostPlotHook(int observer, int currentCycle, int completedCycles);

	/// <summary>
	/// Handles a device's post cycle script execution.
	/// </summary>
	Task PostScriptHook(int observer, Scripting.CycleScriptType scriptType, Scripting.DeviceScriptStatus scriptStatus, int errorCode, System.Exception exception);

	/// <summary>
	/// Handles a device's pre cycle procedures.
	/// </summary>
	Task PreCycleHook(int observer, int cycle, int completedCycles, bool flush);

	/// <summary>
	/// Run any pre plot collection actions that are required before data collection starts.
	/// </summary>
	/// <param name="observer">The device instance number.</param>
	/// <param name="currentCycle">The current cycle being worked.</param>
	/// <param name="cyclesCompleted">The cycles completed.</param>
	Task PrePlotHook(int observer, int currentCycle, int cyclesCompleted);

	/// <summary>
	/// Perform any pre script operation behavior.
	/// </summary>
	/// <param name="observer">The device instance number.</param>
	/// <param name="scriptType">The cycle script type.</param>
	Task PreScriptHook(int observer, Scripting.CycleScriptType scriptType);
}

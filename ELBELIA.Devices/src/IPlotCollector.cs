using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Defines the behavior for a device that can manage the ELBELIA collection process with IPlotCollectorAttachment devices
/// </summary>
public interface IPlotCollector : IDevice
{
	/// <summary>
	/// Gets a list of devices attached to a plot collector
	/// </summary>
	IReadOnlyList<IPlotCollectorAttachment> AttachedDevices { get; }

	/// <summary>
	/// Asynchronously attaches the device to the plot collection processing
	/// </summary>
	Task AttachAttachment(IPlotCollectorAttachment device);

	/// <summary>
	/// Gets whether the specified collection mode is supported with the collector
	/// </summary>
	bool CanCollectInMode(CollectionMode collectionMode);

	/// <summary>
	/// Gets whether continuous collection is enabled
	/// </summary>
	bool CollectionEnabled { get; }

	/// <summary>
	/// Raised when the collection enabled state changes
	/// </summary>
	event EventHandler<CollectionEnabledChangedArgs> CollectionEnabledChanged;

    /// <summary>
    /// Gets a value that indicates whether collection is halted as a result
    /// of a halt in one or more devices attached to the instance.
    /// </summary>
    bool IsCollectionHalted { get; }

    /// <summary>
    /// Gets the message as to the cause of collection halt.
    /// </summary>
    string CollectionHaltedMessage { get; }

    /// <summary>
    /// Gets the current plot according to the global collection meshing model
    /// </summary>
    int CurrentObserver { get; }

    /// <summary>
    /// Gets or sets the collection mode
    /// </summary>
    CollectionMode CollectionMode { get; set; }

    /// <summary>
    /// Raised when the collection mode has changed
    /// </summary>
    event EventHandler CollectionModeChanged;

	/// <summary>
	/// Raised when the current observer changes
	/// </summary>
	event EventHandler CurrentObserverChanged;

    /// <summary>
    /// Gets the applicable queuing mode based off the current configuration of the system managed devices.
    /// </summary>
	CycleQueuingMode CycleQueuingMode { get; }

    /// <summary>
    /// Gets a flag that indicates the cycle halt state.
    /// </summary>
    event EventHandler CollectionHaltedChanged;

    /// <summary>
    /// Perform a single collector cycle
    /// </summary>
    Task Cycle();

    /// <summary>
    /// Raised when a collection cycle has completed
    /// </summary>
    event EventHandler<CollectionEventArgs> CycleCompleted;

	/// <summary>
	/// Raised when a cycle is requested
	/// </summary>
	/// <remarks>
	/// This will raise more often than cycle started - during multipacket collection and countdown
	/// i.e. basically when the collector wants to cycle but is countdown enabled or the collection mode is multipacket,
	/// then a cycle is requested is raised but the collector operation does not actually occur
	/// </remarks>
	event EventHandler CycleRequested;

    /// <summary>
    /// Raised when a collection cycle has begun
    /// </summary>
    event EventHandler<CollectionEventArgs> CycleStarted;

    /// <summary>
    /// Gets whether the collection is currently cycling
    /// </summary>
    bool IsCycling { get; }

    /// <summary>
    /// Gets if manual cycle is allowed in the current angle/state
    /// </summary>
    bool IsManualCycleAllowed { get; }

    /// <summary>
    /// Gets whether a plot operation is in process
    /// </summary>
    /// <remarks>
    /// A plot is an observation which contains multiple cycles (strips, cycles, etc)
    /// </remarks>
    bool IsPlotInProgress { get; }

	/// <summary>
	/// Asynchronously notifies the collector an attachment has been detached
	/// </summary>
	Task DetachAttachment(IPlotCollectorAttachment device);

	/// <summary>
	/// Performs countdown timer expired business logic
	/// </summary>
	Task NotifyCountdownTimerExpired();

    /// <summary>
    /// Perform countdown timer activation business logic
    /// </summary>
    Task NotifyCountdownTimerStarted();

    /// <summary>
    /// Raised when the plot is fully complete
    /// </summary>
    event EventHandler<CollectionEventArgs> PlotCompleted;

    /// <summary>
    /// Raised when the plot process has started
    /// </summary>
    event EventHandler<CollectionEventArgs> PlotStarted;

    /// <summary>
    /// Raised when the countdown timer expires
    /// </summary>
    event EventHandler<CancelEventArgs> PreviewCountdownTimerExpired;

    /// <summary>
    /// Raised when the countdown timer starts
    /// </summary>
    event EventHandler<CancelEventArgs> PreviewCountdownTimerStarted;

    /// <summary>
    /// Gets if countdown is an available option
    /// </summary>
    bool SupportsCountdown { get; }
    /// <summary>
    /// Gets whether scripts are supported
    /// </summary>
    bool SupportsScripts { get; }
    /// <summary>
    /// Gets the total number of observers supported
    /// </summary>
    int TotalObservers { get; }

	/// <summary>
	/// Performs setup logic to support data collection.
	/// </summary>
	Task SetupForCollect();

	/// <summary>
	/// Starts continuous collection
	/// </summary>
	Task StartCollection();

    /// <summary>
    /// Stop continuous collection
    /// </summary>
    Task StopCollection();
}

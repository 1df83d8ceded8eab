using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.Scripting;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices;

/// <summary>
/// Base class of devices that run the plot collection process and pass its cycle and plot events
/// on to the attached <see cref="IPlotCollectorAttachment"/> devices.
/// </summary>
public abstract class PlotCollector : ScriptedDevice, IAdvancedPlotCollector, ICollectionInfo
{
	private ImmutableList<IPlotCollectorAttachment> _attachments = ImmutableList<IPlotCollectorAttachment>.Empty;
	private ImmutableList<EventWaitHandle> _externalWaitHandles = ImmutableList<EventWaitHandle>.Empty;
	private CollectionMode _collectionMode;
	private int _currentObserver = 1;
	private bool _isCollectionHalted;
	private bool _isDeveloperModeActive;
	private int _completedCycles;

	protected PlotCollector(IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory)
		: base(scriptRunner, loggerFactory)
	{
	}

	#region Events

	public event EventHandler<CollectionEnabledChangedArgs> CollectionEnabledChanged;

	public event EventHandler CollectionHaltedChanged;

	public event EventHandler CollectionModeChanged;

	public event EventHandler CurrentObserverChanged;

	public event EventHandler<CollectionEventArgs> CycleCompleted;

	public event EventHandler CycleRequested;

	public event EventHandler<CollectionEventArgs> CycleStarted;

	public event EventHandler DeveloperModeActiveChanged;

	public event EventHandler<CollectionEventArgs> PlotCompleted;

	public event EventHandler<CollectionEventArgs> PlotStarted;

	public event EventHandler<CancelEventArgs> PreviewCountdownTimerExpired;

	public event EventHandler<CancelEventArgs> PreviewCountdownTimerStarted;

	#endregion

	#region Properties

	public IReadOnlyList<IPlotCollectorAttachment> AttachedDevices => _attachments;

	/// <summary>
	/// Set while attachments are still handling data sent to them; a wait on it returns at once
	/// when nothing is being handled.
	/// </summary>
	public IWaitHandle AttachedDataProcessingHandle => new AggregateWaitHandle(_externalWaitHandles.Where(h => !h.SafeWaitHandle.IsClosed));

	public bool CollectionEnabled { get; private set; }

	public string CollectionHaltedMessage { get; protected set; }

	public virtual string CollectionImagePath => ImagePath;

	public CollectionMode CollectionMode
	{
		get => _collectionMode;
		set
		{
			if (_collectionMode == value)
				return;

			_collectionMode = value;
			CollectionModeChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public virtual string CollectionVerbage => Properties.Resource.Harvest;

	/// <summary>
	/// The cycle counter of the current plot.
	/// </summary>
	public int CurrentCycle { get; protected set; }

	public int CurrentObserver
	{
		get => _currentObserver;
		protected set
		{
			if (_currentObserver == value)
				return;

			_currentObserver = value;
			CurrentObserverChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public virtual CycleQueuingMode CycleQueuingMode => CycleQueuingMode.Allow;

	public virtual string ImagePath => null;

	public bool IsCollectionHalted
	{
		get => _isCollectionHalted;
		protected set
		{
			if (_isCollectionHalted == value)
				return;

			_isCollectionHalted = value;
			CollectionHaltedChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public bool IsCycling { get; protected set; }

	public bool IsDeveloperModeActive
	{
		get => _isDeveloperModeActive;
		set
		{
			if (_isDeveloperModeActive == value)
				return;

			_isDeveloperModeActive = value;
			DeveloperModeActiveChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public virtual bool IsManualCycleAllowed => true;

	public bool IsPlotInProgress { get; protected set; }

	public virtual bool SupportsCountdown => true;

	public virtual bool SupportsScripts => true;

	public virtual int TotalObservers => 1;

	#endregion

	#region Public methods

	public Task AttachAttachment(IPlotCollectorAttachment device) => Attach(device);

	public virtual bool CanCollectInMode(CollectionMode collectionMode) => true;

	/// <summary>
	/// Asks for one collector cycle in the current collection mode.
	/// </summary>
	public Task Cycle()
	{
		RaiseCycleRequested();
		return Cycle(CollectionMode);
	}

	public Task DetachAttachment(IPlotCollectorAttachment device) => Detach(device);

	/// <summary>
	/// A handler of the preview event may cancel; the expiry is then not acted on.
	/// </summary>
	public Task NotifyCountdownTimerExpired()
	{
		var args = new CancelEventArgs();
		PreviewCountdownTimerExpired?.Invoke(this, args);
		return args.Cancel ? Task.CompletedTask : OnCountdownTimerExpired(CollectionMode);
	}

	public Task NotifyCountdownTimerStarted()
	{
		var args = new CancelEventArgs();
		PreviewCountdownTimerStarted?.Invoke(this, args);
		return args.Cancel ? Task.CompletedTask : NotifyCountdownTimerStarted(CollectionMode);
	}

	public async Task SetupForCollect()
	{
		await SetupForCollectCore().ConfigureAwait(false);

		foreach (var attachment in _attachments)
			await attachment.SetupForCollect().ConfigureAwait(false);
	}

	/// <summary>
	/// Starting twice does nothing; the collection mode in force is the one passed to the device.
	/// </summary>
	public async Task StartCollection()
	{
		if (CollectionEnabled)
			return;

		if (!CanCollectInMode(CollectionMode))
			throw new CollectionSetupException($"{DisplayName} cannot collect in {CollectionMode} mode.");

		_completedCycles = 0;
		CurrentCycle = 0;
		await StartCollection(CollectionMode).ConfigureAwait(false);

		CollectionEnabled = true;
		await CollectionEnabledChanged.InvokeAsync(this, new CollectionEnabledChangedArgs(false, true)).ConfigureAwait(false);
	}

	public async Task StopCollection()
	{
		if (!CollectionEnabled)
			return;

		await StopCollectionCore().ConfigureAwait(false);
	}

	#endregion

	#region Protected methods

	protected virtual async Task Attach(IPlotCollectorAttachment device)
	{
		ImmutableInterlocked.Update(ref _attachments, l => l.Contains(device) ? l : l.Add(device));
		await device.AttachToCollector(this).ConfigureAwait(false);
	}

	/// <summary>
	/// Decides whether the plot may go on after a completed cycle.
	/// </summary>
	protected virtual bool CanProceed(int observer, int currentCycle, int cycleCount, bool flush) => true;

	/// <summary>
	/// Makes a wait handle that <see cref="AttachedDataProcessingHandle"/> waits on until it is set.
	/// </summary>
	protected EventWaitHandle CreateExternalWaitHandle(bool initialState)
	{
		var handle = new ManualResetEvent(initialState);
		ImmutableInterlocked.Update(ref _externalWaitHandles, l => l.RemoveAll(h => h.SafeWaitHandle.IsClosed).Add(handle));
		return handle;
	}

	/// <summary>
	/// Performs the device cycle.
	/// </summary>
	protected virtual Task Cycle(CollectionMode collectionMode) => Task.CompletedTask;

	protected virtual async Task Detach(IPlotCollectorAttachment device)
	{
		ImmutableInterlocked.Update(ref _attachments, l => l.Remove(device));
		await device.DetachFromCollector(this).ConfigureAwait(false);
	}

	/// <summary>
	/// Sends the data to every attached grain gage attachment, one after another, and holds
	/// <see cref="AttachedDataProcessingHandle"/> until they are done.
	/// </summary>
	protected async Task NotifyAttachmentsDataReceived(GrainGageCycleData data)
	{
		var handle = CreateExternalWaitHandle(false);
		try
		{
			foreach (var attachment in _attachments.OfType<IGrainGageAttachment>())
				await attachment.OnDataRetrieved(data).ConfigureAwait(false);
		}
		finally
		{
			handle.Set();
		}
	}

	protected virtual Task NotifyCountdownTimerStarted(CollectionMode collectionMode) => Task.CompletedTask;

	/// <summary>
	/// Tells the attachments the plot is complete.
	/// </summary>
	protected virtual async ValueTask NotifyPlotCompleted(int observer, int currentCycle)
	{
		foreach (var attachment in _attachments)
			await attachment.CompletePlot(observer, currentCycle, _completedCycles).ConfigureAwait(false);
	}

	protected virtual Task OnCountdownTimerExpired(CollectionMode collectionMode) => Cycle(collectionMode);

	protected virtual async Task OnCycleCompleted(int observer, int currentCycle, bool flush)
	{
		_completedCycles++;

		foreach (var attachment in _attachments)
		{
			await attachment.PostCycleHook(observer, currentCycle, _completedCycles, flush).ConfigureAwait(false);
			await attachment.CompleteCycle(observer, currentCycle, _completedCycles, flush).ConfigureAwait(false);
		}

		var args = new CollectionEventArgs(observer, currentCycle, _completedCycles, flush)
		{
			CanProceed = CanProceed(observer, currentCycle, _completedCycles, flush)
		};

		IsCycling = false;
		await CycleCompleted.InvokeAsync(this, args).ConfigureAwait(false);
	}

	protected virtual async Task OnCycleStarted(int observer, int currentCycle, bool flush)
	{
		IsCycling = true;
		CurrentObserver = observer;

		foreach (var attachment in _attachments)
			await attachment.PreCycleHook(observer, currentCycle, _completedCycles, flush).ConfigureAwait(false);

		await CycleStarted.InvokeAsync(this, new CollectionEventArgs(observer, currentCycle, _completedCycles, flush)).ConfigureAwait(false);
	}

	protected virtual async Task OnPlotCompleted(int observer, int currentCycle)
	{
		foreach (var attachment in _attachments)
			await attachment.PostPlotHook(observer, currentCycle, _completedCycles).ConfigureAwait(false);

		await NotifyPlotCompleted(observer, currentCycle).ConfigureAwait(false);

		IsPlotInProgress = false;
		await PlotCompleted.InvokeAsync(this, new CollectionEventArgs(observer, currentCycle, _completedCycles)).ConfigureAwait(false);
	}

	protected virtual async Task OnPlotStarted(int observer, int currentCycle)
	{
		IsPlotInProgress = true;
		CurrentObserver = observer;

		foreach (var attachment in _attachments)
			await attachment.PrePlotHook(observer, currentCycle, _completedCycles).ConfigureAwait(false);

		await PlotStarted.InvokeAsync(this, new CollectionEventArgs(observer, currentCycle, _completedCycles)).ConfigureAwait(false);
	}

	/// <summary>
	/// Queues the cycle script of the observer when one is loaded.
	/// </summary>
	protected (bool Success, QueuedScriptExecution Execution) QueueScript(CycleScriptType cycleScriptType, int observer)
	{
		if (!ScriptRunner.HasCycleScript(cycleScriptType, observer))
			return (false, null);

		return (true, ScriptRunner.QueueCycleScript(cycleScriptType, observer));
	}

	protected internal void RaiseCycleRequested() => CycleRequested?.Invoke(this, EventArgs.Empty);

	/// <summary>
	/// Runs the device script of the given type and waits for it to finish.
	/// </summary>
	protected async Task RunDeviceScript(DeviceScriptType deviceScriptType)
	{
		using var execution = ScriptRunner.QueueDeviceScript(deviceScriptType);
		await execution.ConfigureAwait(false);
	}

	protected virtual Task SetupForCollectCore() => Task.CompletedTask;

	/// <summary>
	/// Puts the device into collection.
	/// </summary>
	protected virtual Task StartCollection(CollectionMode collectionMode) => Task.CompletedTask;

	/// <summary>
	/// Takes the device out of collection.
	/// </summary>
	protected virtual Task StopCollection(CollectionMode collectionMode) => Task.CompletedTask;

	protected virtual async Task StopCollectionCore()
	{
		await StopCollection(CollectionMode).ConfigureAwait(false);

		IsCycling = false;
		IsPlotInProgress = false;
		CollectionEnabled = false;
		await CollectionEnabledChanged.InvokeAsync(this, new CollectionEnabledChangedArgs(true, false)).ConfigureAwait(false);
	}

	#endregion
}

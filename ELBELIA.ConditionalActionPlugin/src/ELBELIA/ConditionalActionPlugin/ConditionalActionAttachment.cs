/*
 * Runs stored conditional action statements at points in a plot collector's collection lifecycle
 * and keeps a set of CycleLock flags that it publishes through LockAssertionChanged. The collector
 * drives the hook methods, and OnDataRetrieved sends plot, cycle and sub-cycle records to their
 * own evaluation paths. Those paths share the Last* readings, the cached DataPosition and
 * LockAsserted. Semaphores keep each kind of data from being evaluated twice at once. Reset events
 * make plot evaluation wait for any running cycle evaluation, and cycle evaluation wait for any
 * running sub-cycle evaluation. Statements are loaded lazily from one JSON file each and are
 * saved, copied or deleted through the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using AsyncAwaitBestPractices;

using DotNext.Threading;

using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.ConditionalActionPlugin.Properties;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;

using DorneBex.Mvvm;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

namespace ELBELIA.ConditionalActionPlugin
{
	public partial class ConditionalActionAttachment : ScriptedDevice, IGrainGageAttachment
	{
		#region Public Fields

		/// <summary>
		/// Appended to a statement's Name to build its file name in GetStatementFilepath.
		/// </summary>
		public const string ConditionalActionFileExtension = ".json";

		/// <summary>
		/// Subfolder of PluginConfiguration.ConfigurationRoot that holds one file per statement.
		/// </summary>
		public const string ConditionalActionsFolderName = "Conditions";

		/// <summary>
		/// Subfolder of the configuration root whose files GetAvailableScriptNames lists.
		/// </summary>
		public const string ScriptsFolderName = "Scripts";

		public static readonly string DeviceName = "ConditionalActionPlugin";

		#endregion Public Fields

		#region Private Fields

		/// <summary>
		/// Used only by GetIdValue, which resolves the identifier context, map storage and
		/// navigator on demand.
		/// </summary>
		private readonly IServiceProvider _serviceProvider;

		/// <summary>
		/// Starts signaled. InvalidateCycleDataRetrieved resets it while cycle actions run, and
		/// OnPlotDataRetrieved awaits it, so plot rules start only after in-flight cycle rules
		/// finish.
		/// </summary>
		private readonly AsyncManualResetEvent _cycleActionsCompleteEvent = new(true);

		/// <summary>
		/// Lets only one InvalidateCycleDataRetrieved call evaluate at a time.
		/// </summary>
		private readonly SemaphoreSlim _cycleLock2 = new(1, 1);

		/// <summary>
		/// Starts signaled, is reset while OnPlotDataRetrieved runs before-plot actions, and is set
		/// again afterwards.
		/// </summary>
		private readonly ManualResetEvent _plotActionsCompleteEvent = new(true);

		/// <summary>
		/// Lets only one OnPlotDataRetrieved call evaluate at a time.
		/// </summary>
		private readonly SemaphoreSlim _plotLock2 = new(1, 1);

		/// <summary>
		/// Starts signaled and is reset during sub-cycle evaluation. InvalidateCycleDataRetrieved
		/// awaits it before taking its own lock.
		/// </summary>
		private readonly AsyncManualResetEvent _subCycleActionsCompleteEvent = new(true);

		/// <summary>
		/// Lets only one InvalidateSubCycleDataRetrieved call evaluate at a time.
		/// </summary>
		private readonly SemaphoreSlim _subCycleLock2 = new(1, 1);

		/// <summary>
		/// Null until ConditionalActions is first read. After that it is the in-memory copy of the
		/// statements on disk, which Save and Delete keep in step with the files.
		/// </summary>
		private List<ConditionalActionStatement> _conditionalActions;

		/// <summary>
		/// Backing field for LockAsserted. Write through the property so that listeners are
		/// notified.
		/// </summary>
		private CycleLock _lockAsserted;

		#endregion Private Fields

		#region Public Constructors

		public ConditionalActionAttachment(PluginConfiguration configuration, IServiceProvider serviceProvider,
			IDeviceScriptRunner scriptRunner, ILoggerFactory loggerFactory) : base(scriptRunner, loggerFactory)
		{
			_serviceProvider = serviceProvider;
			PluginConfiguration = configuration;
		}

		#endregion Public Constructors

		#region Public Properties

		public override string Version { get; } = Assembly.GetExecutingAssembly().GetInformationalVersion();

		/// <summary>
		/// Deferred query. Each enumeration re-reads IsActive and, through ConditionalActions, can
		/// trigger the first load from disk.
		/// </summary>
		public IEnumerable<ConditionalActionStatement> ActiveConditionalActions => ConditionalActions.Where(act => act.IsActive);

		public IPlotCollector AttachedParent { get; private set; }

		/// <summary>
		/// On first read, calls LoadExistingConditionalActionsFromDisk and then returns whatever
		/// _conditionalActions holds.
		/// </summary>
		public IReadOnlyList<ConditionalActionStatement> ConditionalActions
		{
			get
			{
				if (_conditionalActions == null)
				{
					LoadExistingConditionalActionsFromDisk();
				}

				return _conditionalActions;
			}
		}

		public override string ImagePath => "ConditionalAction";

		/// <summary>
		/// Set by PreCycleHook. HandleEnterPress passes it as the cycle and one less as the
		/// completed count.
		/// </summary>
		public int LastCycleCount { get; private set; }

		/// <summary>
		/// Set with the other plot totals in OnPlotDataRetrieved. A missing reading arrives there
		/// as 0, not null.
		/// </summary>
		public double? LastMoistureAverage { get; private set; }

		/// <summary>
		/// Overwritten by every cycle and sub-cycle record, so a null reading in the latest record
		/// clears the previous value.
		/// </summary>
		public double? LastMoistureRetrieved { get; private set; }

		public double? LastTestWeightAverage { get; private set; }

		public double? LastTestWeightRetrieved { get; private set; }

		public double? LastWeightRetrieved { get; private set; }

		public double? LastWeightTotal { get; private set; }

		public PluginConfiguration PluginConfiguration { get; }

		public override string Name => DeviceName;

		public override string DisplayName => Resources.Conditional_Action_Plugin;

		/// <summary>
		/// Position cached for a single observer. GetIdValue fetches it again when it is null or
		/// belongs to another observer.
		/// </summary>
		public DataPosition DataPosition { get; set; }

		public IdentifierConfiguration Identifiers { get; set; }

		#endregion Public Properties

		#region Public Events

		/// <summary>
		/// Raised by the LockAsserted setter only when the flag set actually changes.
		/// </summary>
		public event EventHandler<CycleLock> LockAssertionChanged;

		#endregion Public Events

		#region Public Methods

		/// <summary>
		/// Resets the locks, initializes each active statement against this device, and asserts
		/// PlotStartLock or CycleStartLock when any active statement evaluates at plot start or
		/// cycle start. That way those locks are already held before the first plot or cycle hook
		/// runs.
		/// </summary>
		public Task SetupForCollect()
		{
			bool hasPlotStart = false;
			bool hasCycleStart = false;
			LockAsserted = 0;
			foreach (ConditionalActionStatement action in ActiveConditionalActions)
			{
				action.Initialize(this, LoggerFactory);
				if (EvaluationPoint.IsOnPlotStart(action.EvaluationPoint))
				{
					hasPlotStart = true;
				}

				if (EvaluationPoint.IsOnCycleStart(action.EvaluationPoint))
				{
					hasCycleStart = true;
				}
			}

			if (hasPlotStart)
			{
				LockAsserted |= CycleLock.PlotStartLock;
			}

			if (hasCycleStart)
			{
				LockAsserted |= CycleLock.CycleStartLock;
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Enabling collection later reruns SetupForCollect through OnCollectionEnabledChanged.
		/// DetachFromCollector removes the subscription.
		/// </summary>
		public Task AttachToCollector(IPlotCollector collector)
		{
			AttachedParent = collector;
			AttachedParent.CollectionEnabledChanged += OnCollectionEnabledChanged;
			return Task.CompletedTask;
		}

		public Task CompleteCycle(int observer, int cycle, int completedCycles, bool flush)
		{
			return Task.CompletedTask;
		}

		public Task CompletePlot(int observer, int currentCycle, int completedCycles)
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Clears all locks before unsubscribing, so listeners see the release even when no
		/// collector is attached.
		/// </summary>
		public Task DetachFromCollector(IPlotCollector collector)
		{
			Logger.LogInformation("Detaching conditional action plugin");
			LockAsserted = 0;
			if (AttachedParent != null)
			{
				AttachedParent.CollectionEnabledChanged -= OnCollectionEnabledChanged;
				AttachedParent = null;
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Must be attached, because AttachedParent is read without a null check. Runs enter-press
		/// statements one after another with observer -1. Example: with LastCycleCount 3, each run
		/// gets cycle 3 and completed count 2.
		/// </summary>
		public async Task HandleEnterPress()
		{
			if (!AttachedParent.CollectionEnabled)
			{
				Logger.LogDebug("HandleEnterPress not evaluated do to collection not enabled.");
				return;
			}

			foreach (ConditionalActionStatement action in ActiveConditionalActions)
			{
				if (!EvaluationPoint.IsOnEnterPress(action.EvaluationPoint))
				{
					continue;
				}

				await action.Run(this, -1, LastCycleCount, LastCycleCount - 1, false);
			}
		}

		/// <summary>
		/// Awaits each after-cycle statement in turn. If any active statement evaluates at cycle
		/// start, it re-asserts the CycleStartLock that PreCycleHook cleared when the cycle began.
		/// </summary>
		public async Task PostCycleHook(int observer, int cycle, int completedCycles, bool flush)
		{
			if (!AttachedParent.CollectionEnabled)
			{
				Logger.LogDebug("PostCycleHook not evaluated do to collection not enabled.");
				return;
			}

			bool hasCycleStart = false;
			foreach (ConditionalActionStatement action in ActiveConditionalActions)
			{
				if (EvaluationPoint.IsOnCycleStart(action.EvaluationPoint))
				{
					hasCycleStart = true;
				}

				if (!EvaluationPoint.IsAfterCycleCompletes(action.EvaluationPoint))
				{
					continue;
				}

				await action.Run(this, observer, cycle, completedCycles, flush);
			}

			if (hasCycleStart && !LockAsserted.HasFlag(CycleLock.CycleStartLock))
			{
				Logger.LogDebug("Re-asserting cycle start lock since start conditions are present");
				LockAsserted |= CycleLock.CycleStartLock;
			}
		}

		/// <summary>
		/// Starts after-plot statements without awaiting each one. It then keeps PlotStartLock only
		/// while a plot-start statement exists. If CycleStartLock is held, it waits for the
		/// collected tasks and drops that lock when no cycle-start statement exists. When
		/// CycleStartLock is not held, the tasks keep running unawaited.
		/// </summary>
		public async Task PostPlotHook(int observer, int currentCycle, int completedCycles)
		{
			if (!AttachedParent.CollectionEnabled)
			{
				Logger.LogDebug("PostPlotHook not evaluated do to collection not enabled.");
				return;
			}

			bool hasPlotStart = false;
			bool hasCycleStart = false;
			var tasks = new List<Task>();
			foreach (ConditionalActionStatement action in ActiveConditionalActions)
			{
				if (EvaluationPoint.IsAfterPlotCompletes(action.EvaluationPoint))
				{
					Task t = action.Run(this, observer, currentCycle, completedCycles, false);
					// Run may return null or a task that has already finished, and only pending
					// tasks are kept for the wait below.
					if (t != null && t.IsCompleted == false)
					{
						tasks.Add(t);
					}
				}

				if (EvaluationPoint.IsOnPlotStart(action.EvaluationPoint))
				{
					hasPlotStart = true;
				}

				if (EvaluationPoint.IsOnCycleStart(action.EvaluationPoint))
				{
					hasCycleStart = true;
				}
			}

			if (hasPlotStart == false)
			{
				LockAsserted &= ~CycleLock.PlotStartLock;
			}
			else if (!LockAsserted.HasFlag(CycleLock.PlotStartLock))
			{
				Logger.LogDebug("Re-asserting plot start lock when cycle {cycle} observer {observer} completed because a plot start evaluation point exists", currentCycle, observer);
				LockAsserted |= CycleLock.PlotStartLock;
			}

			if (LockAsserted.HasFlag(CycleLock.CycleStartLock))
			{
				if (tasks.Count > 0)
				{
					await Task.Run(() => Task.WhenAll(tasks));
				}

				if (hasCycleStart == false)
				{
					Logger.LogDebug("Removing cycle start lock after post plot tasks completed and no start condition was present");
					LockAsserted &= ~CycleLock.CycleStartLock;
				}
			}
		}

		public Task PostScriptHook(int observer, CycleScriptType scriptType, DeviceScriptStatus scriptStatus, int errorCode, Exception exception)
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Records the cycle for HandleEnterPress and runs cycle-start statements. CycleEvacLock is
		/// asserted for before-cycle statements, and on a flush also for before-plot statements.
		/// CycleStartLock is then dropped because the cycle has begun. PostCycleHook, PostPlotHook
		/// or incoming cycle data assert it again.
		/// </summary>
		public async Task PreCycleHook(int observer, int cycle, int completedCycles, bool flush)
		{
			if (!AttachedParent.CollectionEnabled)
			{
				Logger.LogDebug("PreCycleHook not evaluated do to collection not enabled.");
				return;
			}

			LastCycleCount = cycle;
			foreach (ConditionalActionStatement action in ActiveConditionalActions)
			{
				if (EvaluationPoint.IsOnCycleStart(action.EvaluationPoint))
				{
					await action.Run(this, observer, cycle, completedCycles, flush);
				}

				if (EvaluationPoint.IsBeforeCycleCompletes(action.EvaluationPoint) || (flush && EvaluationPoint.IsBeforePlotCompletes(action.EvaluationPoint)))
				{
					Logger.LogDebug("A conditional action ({Action}) exists with evaluation point {EvaluationPoint} so lock will be asserted", action.Name, action.EvaluationPoint);
					LockAsserted |= CycleLock.CycleEvacLock;
				}
			}

			if (LockAsserted.HasFlag(CycleLock.CycleStartLock))
			{
				LockAsserted &= ~CycleLock.CycleStartLock;
			}
		}

		/// <summary>
		/// Runs plot-start statements, then adds one lock per statement from the first matching
		/// test: before-cycle, before-sub-cycle, then cycle-start. A point matching several tests
		/// therefore adds only the first lock. PlotStartLock is released at the end because the
		/// plot has started.
		/// </summary>
		public async Task PrePlotHook(int observer, int currentCycle, int cyclesCompleted)
		{
			if (!AttachedParent.CollectionEnabled)
			{
				Logger.LogDebug("PrePlotHook not evaluated do to collection not enabled.");
				return;
			}

			foreach (ConditionalActionStatement action in ActiveConditionalActions)
			{
				if (EvaluationPoint.IsOnPlotStart(action.EvaluationPoint))
				{
					await action.Run(this, observer, currentCycle, cyclesCompleted, false);
				}

				if (EvaluationPoint.IsBeforeCycleCompletes(action.EvaluationPoint))
				{
					LockAsserted |= CycleLock.CycleEvacLock;
					Logger.LogDebug("A conditional action ({Action}) exists with evaluation point {EvaluationPoint} so lock {Lock} will be asserted", action.Name, action.EvaluationPoint, LockAsserted);
				}
				else if (EvaluationPoint.IsBeforeSubCycleCompletes(action.EvaluationPoint))
				{
					LockAsserted |= CycleLock.EvacLock;
					Logger.LogDebug("A conditional action ({Action}) exists with evaluation point {EvaluationPoint} so lock {Lock} will be asserted", action.Name, action.EvaluationPoint, LockAsserted);
				}
				else if (EvaluationPoint.IsOnCycleStart(action.EvaluationPoint))
				{
					LockAsserted |= CycleLock.CycleStartLock;
					Logger.LogDebug("A conditional action ({Action}) exists with evaluation point {EvaluationPoint} so lock {Lock} will be asserted", action.Name, action.EvaluationPoint, LockAsserted);
				}
			}

			if (LockAsserted.HasFlag(CycleLock.PlotStartLock))
			{
				Logger.LogDebug("Removing plot start lock");
				LockAsserted &= ~CycleLock.PlotStartLock;
			}
		}

		/// <summary>
		/// Only logs. Nothing is evaluated before scripts.
		/// </summary>
		public Task PreScriptHook(int observer, CycleScriptType scriptType)
		{
			if (!AttachedParent.CollectionEnabled)
			{
				Logger.LogDebug("PreScriptHook not evaluated do to collection not enabled.");
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Plot records go to plot evaluation with missing readings turned into 0. Other records
		/// first store their raw nullable readings. A record that is not Plot or Cycle is treated
		/// as sub-cycle data.
		/// </summary>
		public async Task OnDataRetrieved(GrainGageCycleData data)
		{
			if (!AttachedParent.CollectionEnabled)
			{
				Logger.LogDebug("OnDataRetrieved not evaluated do to collection not enabled.");
				return;
			}

			if (data.DataType == GrainGageDataType.Plot)
			{
				Logger.LogDebug("Conditional action Received Plot Data");
				await OnPlotDataRetrieved(
					data.Weight.GetValueOrDefault(),
					data.Moisture.GetValueOrDefault(),
					data.TestWeight.GetValueOrDefault(),
					data.Observer,
					data.Count);
				return;
			}

			LastWeightRetrieved = data.Weight;
			LastMoistureRetrieved = data.Moisture;
			LastTestWeightRetrieved = data.TestWeight;

			if (data.DataType == GrainGageDataType.Cycle)
			{
				Logger.LogDebug("Conditional action Received Cycle Data");
				await InvalidateCycleDataRetrieved(data.Observer, data.Count, data.IsFlush);
			}
			else
			{
				Logger.LogDebug("Conditional action Received Sub-Cycle Data");
				await InvalidateSubCycleDataRetrieved(data.Observer, data.Count, data.IsFlush);
			}
		}

		/// <summary>
		/// The setter logs and raises LockAssertionChanged only on a real change. Example: with
		/// CycleStartLock already set, |= CycleStartLock is silent, while &amp;= ~CycleStartLock
		/// raises one event.
		/// </summary>
		public CycleLock LockAsserted
		{
			get
			{
				return _lockAsserted;
			}

			set
			{
				if (value != _lockAsserted)
				{
					CycleLock previousLock = _lockAsserted;
					_lockAsserted = value;
					Logger.LogInformation("Lock Asserted: {LockAsserted}. Previously: {PreviousLock}", value, previousLock);
					RaiseLockAssertionChanged(value);
				}
			}
		}

		/// <summary>
		/// Saves under the first free copy name and leaves the original file in place.
		/// </summary>
		public ConditionalActionStatement Copy(ConditionalActionStatement statement)
		{
			return Save(statement, true);
		}

		/// <summary>
		/// Uses the _conditionalActions field directly, so the cache must already be loaded. The
		/// file and the cache entry are removed independently, and a miss in either one is only
		/// logged.
		/// </summary>
		public void Delete(ConditionalActionStatement statement)
		{
			string fileName = GetStatementFilepath(statement);
			if (File.Exists(fileName))
			{
				Logger.LogInformation("Deleting conditional action statement {0}", statement.Name);
				File.Delete(fileName);
			}
			else
			{
				Logger.LogWarning("Failed to find a filepath for {0}", statement.Name);
			}

			if (!_conditionalActions.Remove(statement))
			{
				Logger.LogWarning("Failed to find an existing statement matching '{0}' to delete", statement.Name);
			}
		}

		/// <summary>
		/// A blank name with number 0 means no actuator. The first actuator in list order that
		/// matches either the number or the name wins. When detached, an unmatched request returns
		/// a new placeholder. Example: detached, ("1.3", 0) returns the default entry numbered 19,
		/// and ("X", 0) returns a placeholder named X with number 0.
		/// </summary>
		public IGateActuator FindMatchingActuator(string actuatorByName, int actuatorByNumber)
		{
			if (string.IsNullOrWhiteSpace(actuatorByName) && actuatorByNumber == 0)
			{
				return null;
			}

			IList<IGateActuator> actuators = GetAvailableActuators();
			foreach (IGateActuator actuator in actuators)
			{
				if (actuatorByNumber != 0 && (actuator.AbsoluteActuatorNumber == actuatorByNumber))
				{
					return actuator;
				}

				if (!string.IsNullOrWhiteSpace(actuatorByName) && actuator.Name == actuatorByName)
				{
					return actuator;
				}
			}

			// builders want to make statements while offline sometimes
			if (AttachedParent == null)
			{
				Logger.LogDebug("Since we are disconnected we will assume '{0}' is a valid actuator name", actuatorByName);
				return new DummyActuator(actuatorByName) { AbsoluteActuatorNumber = actuatorByNumber };
			}
			Logger.LogWarning("Failed to find an actuator matching the name {name} or id {id}", actuatorByName, actuatorByNumber);
			return null;
		}

		/// <summary>
		/// Uses the collector's actuators when it provides them. Cast throws InvalidCastException
		/// if any of them is not an IGateActuator. Otherwise it returns the fixed default list, as
		/// when detached.
		/// </summary>
		public IList<IGateActuator> GetAvailableActuators()
		{
			if (AttachedParent is IActuatorProvider provider)
			{
				return [.. provider.Actuators.Cast<IGateActuator>()];
			}

			return GetDefaultActuators();
		}

		/// <summary>
		/// Returns file paths, not bare names, and returns null when the folder does not exist.
		/// </summary>
		public IList<string> GetAvailableScriptNames()
		{
			string scriptDirectory = Path.Combine(PluginConfiguration.ConfigurationRoot, ScriptsFolderName);
			if (Directory.Exists(scriptDirectory))
			{
				return Directory.GetFiles(scriptDirectory);
			}
			Logger.LogWarning("Script directory {0} does not exist", scriptDirectory);
			return null;
		}

		/// <summary>
		/// Reuses the cached position for the same observer. Otherwise it locates the observer's
		/// plot and loads its position. A missing plot returns null without touching the cache. An
		/// idNumber outside 1 to 3 throws. Example: Id1 null with DisplayRange 4 and DisplayRow 7
		/// gives "4,7" for id 1.
		/// </summary>
		public async Task<string> GetIdValue(int idNumber, int observer)
		{
			if (DataPosition == null || DataPosition.Observer != observer)
			{
				IIdentifierContext identifierContext = _serviceProvider.GetRequiredService<IIdentifierContext>();
				IMapStorageAccess storageAccess = _serviceProvider.GetRequiredService<IMapStorageAccess>();
				INavigator navigator = _serviceProvider.GetRequiredService<INavigator>();
				PlotPosition plot = navigator.GetPlotForObserver(observer);
				if (plot == null)
				{
					return null;
				}

				DataPosition = await DataPositionHelper.GetDataPosition(plot.Range, plot.Row, storageAccess, identifierContext, navigator);
			}

			if (DataPosition == null)
			{
				return null;
			}

			if (DataPosition.Id1 == null && idNumber == 1)
			{
				return DataPosition.DisplayRange + "," + DataPosition.DisplayRow;
			}
			string id = idNumber switch
			{
				1 => DataPosition.Id1,
				2 => DataPosition.Id2,
				3 => DataPosition.Id3,
				_ => throw new ArgumentOutOfRangeException(),
			};
			return id;
		}

		/// <summary>
		/// Waits for cycle evaluation to finish and then for the plot lock. It runs before-plot
		/// statements with cycle and completed count both set to totalCycleCount. Afterwards it
		/// adds PlotStartLock, removes CycleEvacLock and adds CycleStartLock in that order, each as
		/// a separate change notification.
		/// </summary>
		public async Task OnPlotDataRetrieved(double weightTotal, double moistureAverage, double testWeightAverage, int currentObserver, int totalCycleCount)
		{
			await _cycleActionsCompleteEvent.WaitAsync(CancellationToken.None);
			using IDisposable plotLock = await _plotLock2.WaitAsyncAsDisposable();
			LastWeightTotal = weightTotal;
			LastMoistureAverage = moistureAverage;
			LastTestWeightAverage = testWeightAverage;
			_plotActionsCompleteEvent.Reset();
			bool lockPlotStart = false;
			bool lockCycleStart = false;
			bool removeLock = false;
			foreach (ConditionalActionStatement action in ActiveConditionalActions)
			{
				if (EvaluationPoint.IsBeforePlotCompletes(action.EvaluationPoint))
				{
					// The flush flag passed to plot rules is true only for an IHMGrainGage in
					// Plot mode.
					bool isGrainGageCollector = AttachedParent is IHMGrainGage gage && gage.CollectionMode == CollectionMode.Plot;
					await action.Run(this, currentObserver, totalCycleCount, totalCycleCount, isGrainGageCollector);
					removeLock = true;
				}
				// After-plot and plot-start statements both mean the next plot and its first cycle
				// must be held.
				if (EvaluationPoint.IsAfterPlotCompletes(action.EvaluationPoint) || EvaluationPoint.IsOnPlotStart(action.EvaluationPoint))
				{
					lockPlotStart = true;
					lockCycleStart = true;
				}
			}
			_plotActionsCompleteEvent.Set();

			if (lockPlotStart)
			{
				LockAsserted |= CycleLock.PlotStartLock;
			}

			if (removeLock)
			{
				LockAsserted &= ~CycleLock.CycleEvacLock;
			}

			if (lockCycleStart)
			{
				LockAsserted |= CycleLock.CycleStartLock;
			}
		}

		/// <summary>
		/// Lets running statements surface a warning through the device's warning event.
		/// </summary>
		public void RaiseWarning(string message)
		{
			RaiseWarningOccurred(new WarningEventArgs(message));
		}

		/// <summary>
		/// Serializes the caller's statement and stores a freshly deserialized instance, which is
		/// also the return value. The caller's object keeps its original name, while the returned
		/// instance carries any copy name. Overwriting replaces the cached entry that has the same
		/// name.
		/// </summary>
		public ConditionalActionStatement Save(ConditionalActionStatement statement, bool createCopyIfExists = false)
		{
			string originalName = statement.Name;
			string fileName = GetStatementFilepath(statement, createCopyIfExists);

			string text = statement.Serialize();

			// Built from text serialized after any copy rename, so this instance carries the copy
			// name.
			ConditionalActionStatement serializedAction = ConditionalActionStatement.Deserialize(text);
			bool isCopy = statement.Name != originalName;
			// Undoes the rename that GetStatementFilepath applied to the caller's object.
			statement.Name = originalName;

			File.WriteAllText(fileName, text);

			// remove the old one from the collection if overwrite
			ConditionalActionStatement existingMatch = ConditionalActions.FirstOrDefault(existingAction => existingAction.Name == statement.Name);
			if (existingMatch != null && !isCopy)
			{
				_conditionalActions.Remove(existingMatch);
			}

			// Contains uses the statement type's equality, which avoids adding a second entry.
			if (!_conditionalActions.Contains(serializedAction))
			{
				_conditionalActions.Add(serializedAction);
			}

			return serializedAction;
		}

		#endregion Public Methods

		#region Protected Methods

		protected override Task<bool> EnableDevice()
		{
			return Task.FromResult(true);
		}

		protected virtual void RaiseLockAssertionChanged(CycleLock e)
			=> LockAssertionChanged?.Invoke(this, e);

		#endregion Protected Methods

		#region Private Methods

		/// <summary>
		/// Builds the suffix from the localized Copy text. Count 1 gives " - Copy" and count 3
		/// gives " - Copy (3)".
		/// </summary>
		private string GetCopyString(int count)
		{
			return count == 1 ? $" - {Resources.Copy}" : $" - {Resources.Copy} ({count})";
		}

		/// <summary>
		/// Offline placeholder list: two groups of eight named 1.x and 2.x with numbers 17–24 and
		/// 33–40, plus DSP1–DSP6 numbered 1–6.
		/// </summary>
		private IList<IGateActuator> GetDefaultActuators()
		{
			var actuators = new List<IGateActuator> {
				new DummyActuator("1.1") {AbsoluteActuatorNumber = 17},
				new DummyActuator("1.2") {AbsoluteActuatorNumber = 18},
				new DummyActuator("1.3") {AbsoluteActuatorNumber = 19},
				new DummyActuator("1.4") {AbsoluteActuatorNumber = 20},
				new DummyActuator("1.5") {AbsoluteActuatorNumber = 21},
				new DummyActuator("1.6") {AbsoluteActuatorNumber = 22},
				new DummyActuator("1.7") {AbsoluteActuatorNumber = 23},
				new DummyActuator("1.8") {AbsoluteActuatorNumber = 24},
				new DummyActuator("2.1") {AbsoluteActuatorNumber = 33},
				new DummyActuator("2.2") {AbsoluteActuatorNumber = 34},
				new DummyActuator("2.3") {AbsoluteActuatorNumber = 35},
				new DummyActuator("2.4") {AbsoluteActuatorNumber = 36},
				new DummyActuator("2.5") {AbsoluteActuatorNumber = 37},
				new DummyActuator("2.6") {AbsoluteActuatorNumber = 38},
				new DummyActuator("2.7") {AbsoluteActuatorNumber = 39},
				new DummyActuator("2.8") {AbsoluteActuatorNumber = 40},
				new DummyActuator("DSP1") {AbsoluteActuatorNumber = 1},
				new DummyActuator("DSP2") {AbsoluteActuatorNumber = 2},
				new DummyActuator("DSP3") {AbsoluteActuatorNumber = 3},
				new DummyActuator("DSP4") {AbsoluteActuatorNumber = 4},
				new DummyActuator("DSP5") {AbsoluteActuatorNumber = 5},
				new DummyActuator("DSP6") {AbsoluteActuatorNumber = 6},
			};
			return actuators;
		}
		/// <summary>
		/// Creates the statements folder if needed, even for Delete. When copying over an existing
		/// file, it counts upward until a name is free and renames the statement. Example: with
		/// A.json and "A - Copy.json" present, it returns "A - Copy (2).json" and sets Name to "A -
		/// Copy (2)".
		/// </summary>
		private string GetStatementFilepath(ConditionalActionStatement statement, bool createCopyIfExists = false)
		{
			string configDirectory = Path.Combine(PluginConfiguration.ConfigurationRoot, ConditionalActionsFolderName);
			if (!Directory.Exists(configDirectory))
			{
				Logger.LogInformation("Conditional actions directory does not exist at {Directory}. Creating to save new statement {Statement}", configDirectory, statement.Name);
				Directory.CreateDirectory(configDirectory);
			}

			string fileName = Path.Combine(configDirectory, statement.Name + ConditionalActionFileExtension);
			if (createCopyIfExists && File.Exists(fileName))
			{
				int count = 1;
				string name = statement.Name;
				while (File.Exists(fileName))
				{
					name = statement.Name + GetCopyString(count);
					fileName = Path.Combine(configDirectory, name + ConditionalActionFileExtension);
					count++;
				}

				statement.Name = name;
			}

			return fileName;
		}

		/// <summary>
		/// Waits for sub-cycle evaluation and takes the cycle lock. It resets the cycle event so
		/// plot data waits in the meantime. When the parent is an HMGrainGage that has not
		/// retrieved all cycle data, nothing is evaluated and no lock changes.
		/// </summary>
		private async Task InvalidateCycleDataRetrieved(int observer, int currentCycle, bool isFlush)
		{
			await _subCycleActionsCompleteEvent.WaitAsync(CancellationToken.None);

			Logger.LogDebug("Conditional Action Cycle Data Received Obs: {0} currentcycle:{1} Flush:{2}.", observer, currentCycle, isFlush);
			using IDisposable cycleLock = await _cycleLock2.WaitAsyncAsDisposable();
			_cycleActionsCompleteEvent.Reset();

			bool removeLock = false;
			try
			{
			var tcsDataRetrieved = (AttachedParent as HMGrainGage);
			if (tcsDataRetrieved == null || tcsDataRetrieved.HasRetrievedAllCycleData())
			{
				bool hasPlotStart = false;
				bool hasCycleStart = false;
				bool hasPlotEnd = false;
				bool hasCycleEnd = false;
				// Each statement takes the first matching branch. Only before-cycle statements run
				// here, with completed count currentCycle - 1. The others only decide which locks
				// to assert.
				foreach (ConditionalActionStatement action in ActiveConditionalActions)
				{
					if (EvaluationPoint.IsBeforeCycleCompletes(action.EvaluationPoint))
					{
						if (action.IsActive)
						{
							await action.Run(this, observer, currentCycle, currentCycle - 1, isFlush);
							removeLock = true;
						}
						else
						{
							Logger.LogDebug("Action {action} will not be run because it is not active", action.Name);
						}
					}
					else if (EvaluationPoint.IsAfterCycleCompletes(action.EvaluationPoint))
					{
						hasCycleEnd = true;
						hasPlotEnd = true;
					}
					else if (EvaluationPoint.IsBeforePlotCompletes(action.EvaluationPoint))
					{
						hasPlotStart = true;
					}
					else if (EvaluationPoint.IsOnCycleStart(action.EvaluationPoint))
					{
						hasCycleEnd = true;
					}
					else if (EvaluationPoint.IsOnPlotStart(action.EvaluationPoint))
					{
						hasCycleStart = true;
					}
				}

				// Example: on a flush cycle with both before-cycle and before-plot statements,
				// CycleEvacLock stays held until OnPlotDataRetrieved removes it.
				if (hasPlotStart && removeLock && isFlush)
				{
					removeLock = false;
					Logger.LogInformation("Cycle evac lock will not be removed because there are also active plot evaluations pending");
				}

				if (hasCycleEnd)
				{
					LockAsserted |= CycleLock.CycleStartLock;
				}

				if (hasPlotEnd)
				{
					LockAsserted |= CycleLock.PlotStartLock;
				}

				// The plot-start branch only asserts PlotStartLock for observer 1 on cycle 1, and
				// only when there is more than one observer.
				if (hasCycleStart == true && AttachedParent.TotalObservers > 1 && observer == 1 && currentCycle == 1)
				{
					Logger.LogDebug("Asserting plot start lock after cycle data retrieved do to existance of plot start conditional action.");
					LockAsserted |= CycleLock.PlotStartLock;
				}
				else if (hasCycleStart && AttachedParent.TotalObservers > 1)
				{
					Logger.LogDebug("Not Locking because, hasPlotStart:{0} TObs: {1} Obs:{2} currentCycle:{3}.", hasCycleStart, AttachedParent.TotalObservers, observer, currentCycle);
				}
			}
			}
			finally
			{
				// Set in finally so a failing statement cannot leave plot data waiting
				// indefinitely.
				_cycleActionsCompleteEvent.Set();
			}

			// Done after the event is set and outside the try, so the lock is released only when
			// evaluation completes without throwing.
			if (removeLock)
			{
				LockAsserted &= ~CycleLock.CycleEvacLock;
			}
		}

		/// <summary>
		/// Resets the event before waiting on the semaphore, so cycle data that arrives meanwhile
		/// already waits. Every statement is scanned here and IsActive is checked per statement.
		/// </summary>
		private async Task InvalidateSubCycleDataRetrieved(int observer, int currentCycle, bool isFlush)
		{
			_subCycleActionsCompleteEvent.Reset();
			using IDisposable subCycleLock = await _subCycleLock2.WaitAsyncAsDisposable();
			bool removeLock = false;
			try
			{
			foreach (ConditionalActionStatement action in ConditionalActions)
			{
				if (EvaluationPoint.IsBeforeSubCycleCompletes(action.EvaluationPoint))
				{
					if (action.IsActive)
					{
						await action.Run(this, observer, currentCycle, currentCycle - 1, isFlush);
						removeLock = true;
					}
					else
					{
						Logger.LogDebug("Action {action} will not be run because it is not active", action.Name);
					}
				}
			}
			}
			finally
			{
				_subCycleActionsCompleteEvent.Set();
			}

			// Releases EvacLock once any statement ran, then asserts it again after 500 ms in the
			// background. This method returns while the lock is still released.
			if (removeLock)
			{
				LockAsserted &= ~CycleLock.EvacLock;
				Task.Run(AddSubCycleLockAfterDelay).SafeFireAndForget();
			}
		}

		private async Task AddSubCycleLockAfterDelay()
		{
			await Task.Delay(500);
			LockAsserted |= CycleLock.EvacLock;
			Logger.LogDebug("Re-asserted the sub-cycle lock after previously releasig it");
		}

		/// <summary>
		/// Disabling clears all locks. Enabling runs SetupForCollect through the event args' async
		/// handler.
		/// </summary>
		private async void OnCollectionEnabledChanged(object sender, CollectionEnabledChangedArgs e)
		{
			if (e.NewValue == false)
			{
				LockAsserted = 0;
			}
			else
			{
				await e.HandleAsync(async () =>
				{
					await SetupForCollect();
				});
			}
		}

		#endregion Private Methods

		#region Nested Types

		/// <summary>
		/// Placeholder that carries only a name and numbers. State members return fixed defaults,
		/// event subscriptions are ignored, and operating or configuring it throws
		/// NotSupportedException. FindMatchingActuator and GetDefaultActuators return it when no
		/// collector actuators are available.
		/// </summary>
		public class DummyActuator : IGateActuator, IActuator
		{
			public DummyActuator(string name)
			{
				Name = name;
			}

			public bool FailActuatorCommandsOnLimitSwitchTimeout => throw new NotSupportedException();

			public int? LastActuationTime => throw new NotSupportedException();

			public event EventHandler<ActuatorStateChangedEventArgs> StateChanged
			{
				add { }
				remove { }
			}

			public IReadOnlyList<string> Categories => null;

			public bool ClosePending => false;

			public string CloseVerb => null;

			public bool IsClosed => false;

			public bool IsOpen => false;

			public string Name { get; }

			public bool OpenPending => false;

			public string OpenVerb => null;

			public ActuatorState State => default;

			public Task Close()
			{
				throw new NotSupportedException();
			}

			public Task Cycle()
			{
				throw new NotSupportedException();
			}

			public Task Open()
			{
				throw new NotSupportedException();
			}

			public void ResetPending()
			{
				throw new NotSupportedException();
			}

			public int ModuleNumber { get; set; }

			public int AbsoluteActuatorNumber { get; set; }

			public bool IsUnipolar
			{
				get => throw new NotSupportedException();
				set => throw new NotSupportedException();
			}

			public bool CloseLimitSwitchActive => throw new NotSupportedException();

			public int CloseTransitionTime
			{
				get => throw new NotSupportedException();
				set => throw new NotSupportedException();
			}

			public bool LimitSwitchOnClose
			{
				get => throw new NotSupportedException();
				set => throw new NotSupportedException();
			}

			public bool LimitSwitchOnOpen
			{
				get => throw new NotSupportedException();
				set => throw new NotSupportedException();
			}

			public bool OpenLimitSwitchActive => throw new NotSupportedException();

			public int OpenTransitionTime => throw new NotSupportedException();

			public int RelativeModuleActuatorNumber => throw new NotSupportedException();

			public int CycleTime => throw new NotSupportedException();

			public int OpenStateTime => throw new NotSupportedException();

			public event EventHandler CloseLimitSwitchChanged
			{
				add { }
				remove { }
			}

			public event EventHandler OpenLimitSwitchChanged
			{
				add { }
				remove { }
			}

			public Task Pulse(int drive, int end, int transitionTime)
			{
				throw new NotSupportedException();
			}

			public event EventHandler<LimitSwitchTimedOutEventArgs> LimitSwitchTimedOut
			{
				add { }
				remove { }
			}
		}

		#endregion Nested Types
	}
}

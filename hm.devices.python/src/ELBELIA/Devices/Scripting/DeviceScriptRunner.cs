using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ELBELIA.Devices.Properties;
using IronPython.Hosting;
using IronPython.Runtime.Exceptions;
using DorneBex.Core;
using Microsoft.Scripting.Hosting;

namespace ELBELIA.Devices.Scripting
{
    /// <summary>
    /// A script runner operating using <see cref="IScriptWrapper" /> implementations independent from the underlying
    /// scripting layer.
    /// </summary>
    /// <note>
    /// If the engine to use for scripts requires the scripts be precompiled it may be so long as the script object is
    /// based on CompiledCode so when the Execute method is called the IL VM is called.
    /// </note>
    public class DeviceScriptRunner : IDeviceScriptRunner, IAsyncDisposable
    {
        private readonly Lazy<ExceptionOperations?> _exceptionOperations;
        private readonly DataChannel<ScriptExecutionRequest> _scriptQueue;
        private readonly Lazy<ScriptEngineWrapper> _engineWrapper;
        private readonly Dictionary<CycleScriptKey, CompiledCode> _cycleScripts;
        private readonly Dictionary<DeviceScriptType, CompiledCode> _deviceScripts;
        private readonly Lazy<ScriptHeader> _scriptHeader;
        /// <summary>
        /// This maps observer to cycle script type to the number of queued or running requests. The
        /// maps are immutable and are replaced through ImmutableInterlocked, so readers never take
        /// a lock.
        /// </summary>
        private ImmutableDictionary<int, ImmutableDictionary<CycleScriptType, int>> _inProcessCycleScripts = ImmutableDictionary<int, ImmutableDictionary<CycleScriptType, int>>.Empty;
        /// <summary>
        /// This holds one entry per queued or running device script request. Each request removes
        /// its own entry once, when it finishes or is disposed.
        /// </summary>
        private ImmutableList<DeviceScriptType> _inProcessDeviceScripts = ImmutableList<DeviceScriptType>.Empty;
        /// <summary>
        /// A request adds itself here when it is constructed, so it counts as pending from the
        /// moment it is queued, not from when it starts. It is removed after it runs or when it is
        /// disposed.
        /// </summary>
        private ImmutableList<ScriptExecutionRequest> _pendingScriptExecutions = ImmutableList<ScriptExecutionRequest>.Empty;
        /// <summary>
        /// These are shared variables for cycle and device scripts. Each request captures this list
        /// when it is created, and AddVariable replaces the whole list atomically.
        /// </summary>
        private ImmutableList<ScriptVariable> _scriptVariables = ImmutableList<ScriptVariable>.Empty;

        /// <summary>
        /// Creates a new instance of <see cref="DeviceScriptRunner" />.
        /// </summary>
        public DeviceScriptRunner()
        {
            // The engine is built on first use, not in the constructor. The executing assembly is
            // loaded into it so scripts can import this assembly's types. ExecutionAndPublication
            // means concurrent first callers share one engine.
            _engineWrapper = new Lazy<ScriptEngineWrapper>(() =>
            {
                var engine = new ScriptEngineWrapper(Python.CreateEngine());
                var currentAssembly = Assembly.GetExecutingAssembly();
                engine.LoadAssembly(currentAssembly);
                return engine;
            }, LazyThreadSafetyMode.ExecutionAndPublication);
            // The header is created from the same engine as the scripts, so it can run in any
            // scope that engine creates.
            _scriptHeader = new Lazy<ScriptHeader>(() => _engineWrapper.Value.CreateHeader(), LazyThreadSafetyMode.ExecutionAndPublication);
            _exceptionOperations = new Lazy<ExceptionOperations?>(() => _engineWrapper.Value.Engine.GetService<ExceptionOperations>());
            // Every request goes through this one unbounded queue, and each is handed to
            // ExecuteScript. Requests therefore run one after another in the order they were
            // written, whatever their kind.
            _scriptQueue = DataChannel.CreateUnbounded<ScriptExecutionRequest>(ExecuteScript);
            _cycleScripts = new();
            _deviceScripts = new();
        }

        #region Events

        /// <summary>
        /// Occurs when a custom device script has completed.
        /// </summary>
        public event EventHandler<ScriptCompletedEventArgs>? CustomScriptCompleted;

        /// <summary>
        /// Occurs when a cycle device script has completed.
        /// </summary>
        public event EventHandler<CycleScriptCompletedEventArgs>? CycleScriptCompleted;

        /// <summary>
        /// Occurs when a cycle device script is about to start.
        /// </summary>
        public event EventHandler<CycleScriptStartingEventArgs>? CycleScriptStarting;

        /// <summary>
        /// Occurs when a device script has completed.
        /// </summary>
        public event EventHandler<DeviceScriptCompletedEventArgs>? DeviceScriptCompleted;

        /// <summary>
        /// Occurs when a device script is about to start.
        /// </summary>
        /// <remarks>
        /// The event is raised before the script has started so this is the right place to load variables that may be
        /// required.
        /// </remarks>
        public event EventHandler<DeviceScriptStartingEventArgs>? DeviceScriptStarting;
        #endregion

        /// <summary>
        /// Gets or sets a flag indicating whether to prevent script timer starting.
        /// </summary>
        public bool PreventScriptTimeout { get; set; }

        /// <summary>
        /// Gets a flag indicating that a script is currently executing.
        /// </summary>
        public virtual bool HasRunningScript => _pendingScriptExecutions.Count > 0;

        /// <summary>
        /// Gets the script header.
        /// </summary>
        public IScriptHeader Header => _scriptHeader.Value;

        /// <summary>
        /// Gets the module paths.
        /// </summary>
        public IList<string> ModulePaths => _engineWrapper.Value.ModulePaths;

        /// <summary>
        /// Gets the script variables.
        /// </summary>
        public IList<ScriptVariable> Variables => _scriptVariables;

        /// <summary>
        /// Places a script on the script execution queue.
        /// </summary>
        /// <param name="script">The script to queue.</param>
        /// <param name="scriptVariables">Any script variables to load before executing the script.</param>
        /// <returns>A <see cref="QueuedScriptExecution" /> instance to the queued execution.</returns>
        public virtual QueuedScriptExecution QueueCustomScript(string script, params ScriptVariable[] scriptVariables)
        {
            // An empty script is rejected the same way as null.
            if (string.IsNullOrEmpty(script))
            {
                throw new ArgumentNullException(nameof(script));
            }

            var scriptSource = _engineWrapper.Value.CreateScriptSourceFromString(script);
            // The scope is fixed now, so the variables passed at queue time are the only ones the
            // custom script gets.
            var scope = GetScope(scriptVariables);
            return QueueCustomScript(scriptSource, scope);
        }

        /// <summary>
        /// Points to a file containing a custom script and places the script on the queue for execution.
        /// </summary>
        /// <param name="file">The file containing the custom script.</param>
        /// <param name="scriptVariables">Any script variables to load before executing the script.</param>
        /// <returns>A <see cref="QueuedScriptExecution" /> instance to the queued execution.</returns>
        public virtual QueuedScriptExecution QueueCustomScriptFromFile(string file,
            params ScriptVariable[] scriptVariables)
        {
            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentNullException(nameof(file));
            }

            // The file must exist before a source is created, so a missing path fails with an
            // ArgumentException at queue time and not when the script runs.
            if (!File.Exists(file))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, Resource.TheScript_0_DoesNotExist, file), nameof(file));
            }

            var scriptSource = _engineWrapper.Value.CreateScriptSourceFromFile(file);
            var scope = GetScope(scriptVariables);
            return QueueCustomScript(scriptSource, scope);
        }

        /// <summary>
        /// Adds a module path to the engine.
        /// </summary>
        /// <param name="path">The path to add.</param>
        public void AddModulePath(string path) => _engineWrapper.Value.AddModulePath(path);

        /// <summary>
        /// Adds (or replaces) a script variable that will be namespaced into all scripts.
        /// </summary>
        /// <param name="variable">The variable to add.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="variable" /> is <see langword="null" />.</exception>
        /// <exception cref="System.ArgumentException">If the <see cref="ScriptVariable.VariableName"> has a null or empty value.</see></exception>
        public void AddVariable(ScriptVariable variable)
        {
            if (variable is null)
            {
                throw new ArgumentNullException(nameof(variable));
            }

            // Whitespace-only names are rejected, as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(variable.VariableName))
            {
                throw new ArgumentException("The variable name cannot be null.");
            }

            if (variable.VariableObject is null)
            {
                throw new ArgumentException("The variable object cannot be null.");
            }
            // Removing by name and then adding replaces a variable in a single atomic update. The
            // list never holds two variables with the same name.
            ImmutableInterlocked.Update(ref _scriptVariables, l => l.RemoveAll(v => v.VariableName == variable.VariableName).Add(variable));
        }

        /// <summary>
        /// Indicates whether the runner has the specified cycle script loaded or not.
        /// </summary>
        /// <param name="cycleScriptType">The cycle script type.</param>
        /// <param name="observer">The associated cycle observer.</param>
        /// <returns>Returns <see langword="true" /> if the script type is loaded; otherwise <see langword="false" />.</returns>
        public bool HasCycleScript(CycleScriptType cycleScriptType, int observer)
        {
            var key = new CycleScriptKey(cycleScriptType, observer);
            // The cycle script key combines type and observer, so this checks for one specific
            // pair.
            return _cycleScripts != null && _cycleScripts.ContainsKey(key);
        }

        /// <summary>
        /// Indicates whether the runner has the specified device script loaded or not.
        /// </summary>
        /// <param name="deviceScriptType">The device script type.</param>
        /// <returns>Returns <see langword="true" /> if the script type is loaded; otherwise <see langword="false" />.</returns>
        public bool HasDeviceScript(DeviceScriptType deviceScriptType) => _deviceScripts.ContainsKey(deviceScriptType);

        /// <summary>
        /// Indicates whether there is an associated running or queued cycle script or not.
        /// </summary>
        /// <param name="cycleScriptType">The cycle script type.</param>
        /// <param name="observer">The associated cycle observer.</param>
        /// <returns>Returns <see langword="true" /> if the specified cycle script type has a running or queued instance;
        /// otherwise <see langword="false" />.</returns>
        public bool HasRunningOrQueuedCycleScript(CycleScriptType cycleScriptType, int observer)
        {
            // An observer that has never been counted has no map, which means nothing is queued or
            // running for it.
            if (!_inProcessCycleScripts.TryGetValue(observer, out var counts))
            {
                return false;
            }
            // An entry can stay in the map at 0 after its scripts finish, so the count must be
            // checked as well as the key.
            return counts.TryGetValue(cycleScriptType, out var count) && count > 0;
        }

        /// <summary>
        /// Indicates whether there is an associated running or queued device script or not.
        /// </summary>
        /// <param name="deviceScriptType">The device script type.</param>
        /// <returns>Returns <see langword="true" /> if the specified device script type has a running or queued instance;
        /// otherwise <see langword="false" />.</returns>
        public bool HasRunningOrQueuedDeviceScript(DeviceScriptType deviceScriptType) =>
            _inProcessDeviceScripts.Contains(deviceScriptType);

        /// <summary>
        /// Loads an assembly for use in future loaded scripts.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly to load.</param>
        public void LoadAssembly(string assemblyName) => _engineWrapper.Value.LoadAssembly(assemblyName);

        /// <summary>
        /// Loads an assembly for use in future loaded scripts.
        /// </summary>
        /// <param name="assembly">The assembly to load.</param>
        public void LoadAssembly(Assembly assembly) => _engineWrapper.Value.LoadAssembly(assembly);

        /// <summary>
        /// Loads a cycle script.
        /// </summary>
        /// <param name="cycleScriptType">The type of script being loaded.</param>
        /// <param name="observer">The associated cycle observer.</param>
        /// <param name="script">The script text.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="script" /> is <see langword="null" />.</exception>
        public void LoadCycleScript(CycleScriptType cycleScriptType, int observer, [Localizable(false)] string script)
        {
            if (string.IsNullOrEmpty(script))
            {
                throw new ArgumentNullException(nameof(script));
            }

            var source = _engineWrapper.Value.CreateScriptSourceFromString(script);
            var key = new CycleScriptKey(cycleScriptType, observer);
            // A script already loaded for the same type and observer is replaced. Requests that
            // are already queued keep the compiled code they captured.
            if (_cycleScripts.ContainsKey(key))
            {
                _cycleScripts[key] = source.Compile();
            }
            else
            {
                _cycleScripts.Add(key, source.Compile());
            }
        }

        /// <summary>
        /// Loads a cycle script from a file location.
        /// </summary>
        /// <param name="cycleScriptType">The type of script being loaded.</param>
        /// <param name="observer">The associated cycle observer.</param>
        /// <param name="file">The path to the script file.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="file" /> is <see langword="null" />.</exception>
        public void LoadCycleScriptFromFile(CycleScriptType cycleScriptType, int observer, string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentNullException(nameof(file));
            }

            if (!File.Exists(file))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, Resource.TheScript_0_DoesNotExist, file), nameof(file));
            }

            var source = _engineWrapper.Value.CreateScriptSourceFromFile(file);
            var key = new CycleScriptKey(cycleScriptType, observer);
            // A script from a file replaces any script loaded for the same key, string or file
            // alike.
            if (_cycleScripts.ContainsKey(key))
            {
                _cycleScripts[key] = source.Compile();
            }
            else
            {
                _cycleScripts.Add(key, source.Compile());
            }
        }

        /// <summary>
        /// Loads a device script.
        /// </summary>
        /// <param name="deviceScriptType">The type of script being loaded.</param>
        /// <param name="script">The script text.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="script" /> is <see langword="null" />.</exception>
        public void LoadDeviceScript(DeviceScriptType deviceScriptType, string script)
        {
            if (string.IsNullOrEmpty(script))
            {
                throw new ArgumentNullException(nameof(script));
            }

            var source = _engineWrapper.Value.CreateScriptSourceFromString(script);
            // Reloading a device type replaces its compiled code. Requests that are already queued
            // still hold the previous code.
            if (_deviceScripts.ContainsKey(deviceScriptType))
            {
                _deviceScripts[deviceScriptType] = source.Compile();
            }
            else
            {
                _deviceScripts.Add(deviceScriptType, source.Compile());
            }
        }

        /// <summary>
        /// Loads a device script from a file location.
        /// </summary>
        /// <param name="deviceScriptType">The type of script being loaded.</param>
        /// <param name="file">The path to the script file.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="file" /> is <see langword="null" />.</exception>
        public void LoadDeviceScriptFromFile(DeviceScriptType deviceScriptType, string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                throw new ArgumentNullException(nameof(file));
            }

            if (!File.Exists(file))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, Resource.TheScript_0_DoesNotExist, file), nameof(file));
            }

            var source = _engineWrapper.Value.CreateScriptSourceFromFile(file);
            // Scripts loaded from a file and from a string share one map, so whichever is loaded
            // last wins.
            if (_deviceScripts.ContainsKey(deviceScriptType))
            {
                _deviceScripts[deviceScriptType] = source.Compile();
            }
            else
            {
                _deviceScripts.Add(deviceScriptType, source.Compile());
            }
        }


        /// <summary>
        /// Queues the specified cycle script for execution.
        /// </summary>
        /// <param name="cycleScriptType">The cycle script to start.</param>
        /// <param name="observer">The associated cycle observer.</param>
        /// <param name="scriptVariables">Any script variables to load before executing the script.</param>
        /// <returns>A <see cref="QueuedScriptExecution" /> instance to the queued execution.</returns>
        public QueuedScriptExecution QueueCycleScript(CycleScriptType cycleScriptType, int observer, params ScriptVariable[] scriptVariables) =>
            QueueScript(cycleScriptType, observer, scriptVariables);

        /// <summary>
        /// Queues the specified device script for execution.
        /// </summary>
        /// <param name="deviceScriptType">The device script to start.</param>
        /// <param name="scriptVariables">Any script variables to load before executing the script.</param>
        /// <returns>A <see cref="QueuedScriptExecution" /> instance to the queued execution.</returns>
        public QueuedScriptExecution QueueDeviceScript(DeviceScriptType deviceScriptType, params ScriptVariable[] scriptVariables) =>
            QueueScript(deviceScriptType, scriptVariables);

        /// <summary>
        /// Cancel all device scripts.
        /// </summary>
        /// <returns>A task representing the shutdown.</returns>
        public async Task CancelScripts()
        {
            // The pending list is read once as an immutable snapshot. Requests queued after this
            // read are not aborted.
            var scripts = _pendingScriptExecutions;
            if (scripts is null || scripts.IsEmpty)
            {
                return;
            }
            // Every request is aborted before any is awaited, so queued requests also see
            // cancellation when they are reached.
            scripts.ForEach(s => s.Abort());
            try
            {
                // Each cancelled script ends with a cancellation, so the waiting below swallows
                // only cancellation exceptions. Any other exception in an AggregateException still
                // propagates from Handle.
                await QueuedScriptExecution.WhenAll(scripts.Cast<QueuedScriptExecution>().ToArray());
            }
            catch (AggregateException ae)
            {
                ae.Handle(e => e is OperationCanceledException);
            }
            catch (OperationCanceledException) { }
        }

        /// <inheritdoc />
        public virtual async ValueTask DisposeAsync()
        {
            await DisposeAsyncCore().ConfigureAwait(false);
            // Dispose runs through DisposeAsyncCore so derived classes can add their own cleanup.
            GC.SuppressFinalize(this);
        }

        #region Protected methods
        /// <summary>
        /// Executes the specified script.
        /// </summary>
        /// <param name="request">The script execution request.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken" /> to observe while waiting.</param>
        /// <returns>A task representing the script execution.</returns>
        private static async Task ExecuteScript(ScriptExecutionRequest request, CancellationToken cancellationToken)
        {
            // When the queue is already cancelled, the request is disposed without running.
            // Disposal still removes its pending entry and in-process counts.
            if (cancellationToken.IsCancellationRequested)
            {
                request.Dispose();
                return;
            }
            try
            {
                await request.Execute(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Just catching the scenario where everything should have been in a try/catch already.
                // The scenario being exhausted here is that an unknown exception occurs between caught
                // areas.
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        protected virtual async ValueTask DisposeAsyncCore()
        {
            // The queue is disposed before the pending requests, so no new request starts while
            // they are being disposed.
            await _scriptQueue.DisposeAsync().ConfigureAwait(false);
            foreach (var request in _pendingScriptExecutions)
            {
                request.Dispose();
            }
        }

        /// <summary>
        /// Loads the specified custom script.
        /// </summary>
        /// <param name="deviceScriptType">The custom script to load.</param>
        /// <param name="script">The script to compile.</param>
        protected void LoadScript(DeviceScriptType deviceScriptType, string script)
        {
            if (string.IsNullOrEmpty(script))
            {
                throw new ArgumentNullException(nameof(script));
            }
            var source = _engineWrapper.Value.CreateScriptSourceFromString(script);
            // This shares the device script map with LoadDeviceScript, so either can replace the
            // other's script.
            if (_deviceScripts.ContainsKey(deviceScriptType))
            {
                _deviceScripts[deviceScriptType] = source.Compile();
            }
            else
            {
                _deviceScripts.Add(deviceScriptType, source.Compile());
            }
        }

        /// <summary>
        /// Loads the specified script.
        /// </summary>
        /// <param name="cycleScriptType">The type of script being loaded.</param>
        /// <param name="observer">The associated cycle observer.</param>
        /// <param name="script">The script text.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="script" /> is <see langword="null" />.</exception>
        protected void LoadScript(CycleScriptType cycleScriptType, int observer, string script)
        {
            if (string.IsNullOrEmpty(script))
            {
                throw new ArgumentNullException(nameof(script));
            }

            var source = _engineWrapper.Value.CreateScriptSourceFromString(script);
            var key = new CycleScriptKey(cycleScriptType, observer);
            // This shares the cycle script map with LoadCycleScript, keyed by type and observer.
            if (_cycleScripts.ContainsKey(key))
            {
                _cycleScripts[key] = source.Compile();
            }
            else
            {

                _cycleScripts.Add(key, source.Compile());
            }
        }

        /// <summary>
        /// Occurs when the script is completed.
        /// </summary>
        /// <param name="scriptStatus">Script completion status.</param>
        /// <param name="exception">The exception that was encountered when evaluating the script or <see langword="null" />.</param>
        protected virtual async ValueTask OnCustomScriptCompleted(DeviceScriptStatus scriptStatus, Exception? exception) =>
            await CustomScriptCompleted.InvokeAsync(this, new ScriptCompletedEventArgs(scriptStatus, exception));

        /// <summary>
        /// Occurs when the script is completed.
        /// </summary>
        /// <param name="scriptStatus">Script completion status.</param>
        /// <param name="errorCode">The exit code specified by the script.</param>
        protected virtual async ValueTask OnCustomScriptCompleted(DeviceScriptStatus scriptStatus, int errorCode) =>
            await CustomScriptCompleted.InvokeAsync(this, new ScriptCompletedEventArgs(scriptStatus, errorCode));

        /// <summary>
        /// Occurs when the script runner's script is completed.
        /// </summary>
        /// <param name="scriptStatus">Script completion status.</param>
        protected virtual async ValueTask OnCustomScriptCompleted(DeviceScriptStatus scriptStatus) =>
            await CustomScriptCompleted.InvokeAsync(this, new ScriptCompletedEventArgs(scriptStatus));

        /// <summary>
        /// Occurs when the script is completed.
        /// </summary>
        /// <param name="cycleScriptType">The type of script that was completed.</param>
        /// <param name="observer">The associated cycle observer.</param>
        /// <param name="scriptStatus">Script completion status.</param>
        /// <param name="exception">The exception that was encountered when evaluating the script or <see langword="null" />.</param>
        protected virtual async ValueTask OnCycleScriptCompleted(CycleScriptType cycleScriptType, int observer, DeviceScriptStatus scriptStatus, Exception? exception) =>
            await CycleScriptCompleted.InvokeAsync(this, new CycleScriptCompletedEventArgs(cycleScriptType, observer, scriptStatus, exception));

        /// <summary>
        /// Occurs when the script is completed.
        /// </summary>
        /// <param name="cycleScriptType">The type of script that was completed.</param>
        /// <param name="observer">The associated cycle observer.</param>
        /// <param name="scriptStatus">Script completion status.</param>
        protected virtual async ValueTask OnCycleScriptCompleted(CycleScriptType cycleScriptType, int observer, DeviceScriptStatus scriptStatus) =>
            await CycleScriptCompleted.InvokeAsync(this, new CycleScriptCompletedEventArgs(cycleScriptType, observer, scriptStatus));

        /// <summary>
        /// Occurs when the script is completed.
        /// </summary>
        /// <param name="cycleScriptType">The type of script that was completed.</param>
        /// <param name="observer">The associated cycle observer.</param>
        /// <param name="scriptStatus">Script completion status.</param>
        /// <param name="errorCode">The exit code specified by the script.</param>
        protected virtual async ValueTask OnCycleScriptCompleted(CycleScriptType cycleScriptType, int observer, DeviceScriptStatus scriptStatus, int errorCode) =>
            await CycleScriptCompleted.InvokeAsync(this, new CycleScriptCompletedEventArgs(cycleScriptType, observer, scriptStatus, errorCode));

        /// <summary>
        /// Occurs when the script is completed.
        /// </summary>
        /// <param name="deviceScriptType">The type of script that was completed.</param>
        /// <param name="scriptStatus">Script completion status.</param>
        protected virtual async ValueTask OnDeviceScriptCompleted(DeviceScriptType deviceScriptType, DeviceScriptStatus scriptStatus) =>
            await DeviceScriptCompleted.InvokeAsync(this, new DeviceScriptCompletedEventArgs(deviceScriptType, scriptStatus));

        /// <summary>
        /// Occurs when the script is completed.
        /// </summary>
        /// <param name="deviceScriptType">The type of script that was completed.</param>
        /// <param name="scriptStatus">Script completion status.</param>
        /// <param name="exception">The exception that was encountered when evaluating the script or <see langword="null" />.</param>
        protected virtual async ValueTask OnDeviceScriptCompleted(DeviceScriptType deviceScriptType, DeviceScriptStatus scriptStatus, Exception? exception) =>
            await DeviceScriptCompleted.InvokeAsync(this, new DeviceScriptCompletedEventArgs(deviceScriptType, scriptStatus, exception));

        /// <summary>
        /// Occurs when the script is completed.
        /// </summary>
        /// <param name="deviceScriptType">The type of script that was completed.</param>
        /// <param name="scriptStatus">Script completion status.</param>
        /// <param name="errorCode">The exit code specified by the script.</param>
        protected virtual async ValueTask OnDeviceScriptCompleted(DeviceScriptType deviceScriptType, DeviceScriptStatus scriptStatus, int errorCode) =>
            await DeviceScriptCompleted.InvokeAsync(this, new DeviceScriptCompletedEventArgs(deviceScriptType, scriptStatus, errorCode));

        /// <summary>
        /// Places a cycle script on the script execution queue.
        /// </summary>
        /// <param name="cycleScriptType">The script type to queue.</param>
        /// <param name="observer">The associated cycle observer.</param>
        /// <param name="scriptVariables">Any script variables to load before executing the script.</param>
        /// <returns>A <see cref="QueuedScriptExecution" /> instance to the queued execution.</returns>
        protected QueuedScriptExecution QueueScript(CycleScriptType cycleScriptType, int observer,
            params ScriptVariable[] scriptVariables)
        {
            var key = new CycleScriptKey(cycleScriptType, observer);
            // The script must be loaded for this exact observer. The same type under another
            // observer does not match.
            if (!_cycleScripts.TryGetValue(key, out var script))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, Resource.TheScript_0_IsNotLoaded, cycleScriptType), nameof(cycleScriptType));
            }

            // Constructing the request already registers it as pending and counts it as in
            // process, before it is written to the queue.
            var request = new CycleScriptExecutionRequest(key, script, scriptVariables, this);
            // A write that fails leaves the request registered, because its constructor has
            // already run.
            if (!_scriptQueue.TryWrite(request))
            {
                throw new InvalidOperationException("The script could not be queued");
            }
            return request;
        }

        /// <summary>
        /// Places a device script on the script execution queue.
        /// </summary>
        /// <param name="deviceScriptType">The script type to queue.</param>
        /// <param name="scriptVariables">Any script variables to load before executing the script.</param>
        /// <returns>A <see cref="QueuedScriptExecution" /> instance to the queued execution.</returns>
        protected QueuedScriptExecution QueueScript(DeviceScriptType deviceScriptType,
            params ScriptVariable[] scriptVariables)
        {
            // Only a loaded device type can be queued. Otherwise an ArgumentException names the
            // type.
            if (!_deviceScripts.TryGetValue(deviceScriptType, out var script))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, Resource.TheScript_0_IsNotLoaded, deviceScriptType), nameof(deviceScriptType));
            }

            // The device type is marked in process inside this constructor, before the queue
            // write.
            var request = new DeviceScriptExecutionRequest(deviceScriptType, script, scriptVariables, this);
            if (!_scriptQueue.TryWrite(request))
            {
                throw new InvalidOperationException("The script could not be queued");
            }
            return request;
        }

        /// <summary>
        /// Occurs when a cycle script is about to start.
        /// </summary>
        /// <param name="cycleScriptType">The type of script that is starting.</param>
        /// <param name="observer">The associated cycle observer.</param>
        /// <remarks>This is a protected method to facilitate testing.</remarks>
        protected virtual async Task<CycleScriptStartingEventArgs> RaiseCycleScriptStarting(CycleScriptType cycleScriptType, int observer)
        {
            var args = new CycleScriptStartingEventArgs(cycleScriptType, observer);
            // Handlers are awaited, and any Cancel they set is read from the returned args.
            await CycleScriptStarting.InvokeAsync(this, args).ConfigureAwait(false);
            return args;
        }

        /// <summary>
        /// Occurs when a device script is about to start.
        /// </summary>
        /// <param name="deviceScriptType">The type of script that is starting.</param>
        /// <remarks>This is a protected method to facilitate testing.</remarks>
        protected virtual async Task<DeviceScriptStartingEventArgs> RaiseDeviceScriptStarting(DeviceScriptType deviceScriptType)
        {
            var args = new DeviceScriptStartingEventArgs(deviceScriptType);
            // Handlers are awaited before the script runs, so loading variables here takes effect
            // for that run.
            await DeviceScriptStarting.InvokeAsync(this, args).ConfigureAwait(false);
            return args;
        }
        #endregion

        #region Private and internal methods
        /// <summary>
        /// Decrementing an observer that has not been seen yet creates its map with a 0 count, not
        /// a negative one.
        /// </summary>
        internal void DecrementInProcessCount(int observer, CycleScriptType scriptType) =>
            ImmutableInterlocked.AddOrUpdate(ref _inProcessCycleScripts, observer,
                _ => ImmutableDictionary<CycleScriptType, int>.Empty.Add(scriptType, 0),
                (_, counts) => Decrement(scriptType, counts));

        internal void IncrementInProcessCount(int observer, CycleScriptType scriptType) =>
            ImmutableInterlocked.AddOrUpdate(ref _inProcessCycleScripts, observer,
                _ => ImmutableDictionary<CycleScriptType, int>.Empty.Add(scriptType, 1),
                (_, counts) => Increment(scriptType, counts));

        /// <summary>
        /// A type that is missing is added with 0. Otherwise the count is reduced by one, so 2
        /// becomes 1.
        /// </summary>
        internal static ImmutableDictionary<CycleScriptType, int> Decrement(CycleScriptType cycleScriptType, ImmutableDictionary<CycleScriptType, int> counts)
        {
            if (!counts.TryGetValue(cycleScriptType, out var count))
            {
                return counts.Add(cycleScriptType, 0);
            }

            return counts.SetItem(cycleScriptType, count - 1);
        }

        /// <summary>
        /// A type that is missing starts at 1. Otherwise the count rises by one, so 1 becomes 2.
        /// </summary>
        internal static ImmutableDictionary<CycleScriptType, int> Increment(CycleScriptType cycleScriptType, ImmutableDictionary<CycleScriptType, int> counts)
        {
            if (!counts.TryGetValue(cycleScriptType, out var count))
            {
                return counts.Add(cycleScriptType, 1);
            }

            return counts.SetItem(cycleScriptType, count + 1);
        }

        /// <summary>
        /// This merges shared variables with per-call ones, and the per-call variable wins on a
        /// name clash. For example, shared {a=1, b=2} and call {b=9} give {a=1, b=9}. Names are
        /// compared ordinally.
        /// </summary>
        private ScriptVariable[] CombineWithExistingVariables(ScriptVariable[] scriptVariables)
        {
            var variables = _scriptVariables
                .Where(
                    variable =>
                        scriptVariables.All(v => string.Equals(v.VariableName, variable.VariableName) == false))
                .ToList();
            if (scriptVariables != null)
            {
                variables.AddRange(scriptVariables);
            }
            return variables.ToArray();
        }

        /// <summary>
        /// Each call creates a fresh scope, so scripts do not share scope state. If two variables
        /// have the same name, the later one overwrites the earlier.
        /// </summary>
        private ScriptScopeWrapper GetScope(params ScriptVariable[] scriptVariables)
        {
            var scope = _engineWrapper.Value.CreateScope();
            if (scriptVariables is null)
            {
                return scope;
            }

            foreach (var variable in scriptVariables)
            {
                scope.SetVariable(variable.VariableName, variable.VariableObject);
            }
            return scope;
        }

        private CustomScriptExecutionRequest QueueCustomScript(ScriptSourceWrapper scriptSource,
            ScriptScopeWrapper scriptScope)
        {
            // The request is marked pending by its constructor before the queue write is
            // attempted.
            var request = new CustomScriptExecutionRequest(scriptSource, scriptScope, this);
            if (_scriptQueue.TryWrite(request))
            {
                return request;
            }

            throw new InvalidOperationException("The script could not be queued");
        }

        #region Nested classes
        /// <summary>
        /// This runs a compiled cycle script for one type and observer pair. Its constructor
        /// increments the in-process count, and the count is decremented exactly once, by either
        /// Execute or Dispose.
        /// </summary>
        private sealed class CycleScriptExecutionRequest : ScriptExecutionRequest
        {
            private readonly CompiledCode _compiledScript;
            private readonly CycleScriptKey _scriptKey;
            private readonly ScriptVariable[] _scriptVariables;
            /// <summary>
            /// This is set to 1 by the first DecrementCount, so it is 0 or 1.
            /// </summary>
            private int _decremented;

            public CycleScriptExecutionRequest(CycleScriptKey scriptKey, CompiledCode compiledScript, ScriptVariable[] scriptVariables, DeviceScriptRunner runner) : base(runner)
            {
                _scriptKey = scriptKey ?? throw new ArgumentNullException(nameof(scriptKey));
                _compiledScript = compiledScript ?? throw new ArgumentNullException(nameof(compiledScript));
                _scriptVariables = scriptVariables ?? Array.Empty<ScriptVariable>();
                // The count rises at queue time, so HasRunningOrQueuedCycleScript also covers
                // requests still waiting.
                Runner.IncrementInProcessCount(scriptKey.Observer, scriptKey.CycleScriptType);
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (!disposing)
                {
                    return;
                }
                // Dispose may run after Execute has already decremented. The guard in
                // DecrementCount stops a second decrement.
                DecrementCount();
            }

            protected async override Task ExecuteScript(ImmutableList<ScriptVariable> scriptExecutionVariables, CancellationToken cancellationToken)
            {
                try
                {
                    // Handlers may set Cancel to skip the script. That path is reported as
                    // Aborted through the same catch as a token cancellation.
                    var cycleArgs = await Runner.RaiseCycleScriptStarting(_scriptKey.CycleScriptType, _scriptKey.Observer).ConfigureAwait(false);
                    if (cycleArgs is not null && cycleArgs.Cancel)
                    {
                        throw new OperationCanceledException();
                    }
                    // The token is checked between each preparation step, so cancellation during
                    // setup stops before the script body runs.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Per-call variables override shared variables that have the same name.
                    var combinedVariables = Runner.CombineWithExistingVariables(_scriptVariables);
                    cancellationToken.ThrowIfCancellationRequested();
                    var scriptScope = Runner.GetScope(combinedVariables);
                    cancellationToken.ThrowIfCancellationRequested();
                    // The header runs in the same scope before the script, so anything it defines
                    // is visible to the script.
                    Runner._scriptHeader.Value?.Execute(scriptScope);
                    cancellationToken.ThrowIfCancellationRequested();
                    // The compiled code runs against the inner scope that holds the combined
                    // variables.
                    _compiledScript.Execute(scriptScope.InnerScope);
                    await Runner.OnCycleScriptCompleted(_scriptKey.CycleScriptType, _scriptKey.Observer, DeviceScriptStatus.Successful).ConfigureAwait(false);
                }
                catch (OperationCanceledException oce)
                {
                    await Runner.OnCycleScriptCompleted(_scriptKey.CycleScriptType, _scriptKey.Observer, DeviceScriptStatus.Aborted, oce).ConfigureAwait(false);
                    throw;
                }
                catch (SystemExitException see)
                {
                    // A script that calls sys.exit is reported as Aborted, with its exit code,
                    // not as Failed.
                    var exitCode = see.GetExitCode(out _);
                    await Runner.OnCycleScriptCompleted(_scriptKey.CycleScriptType, _scriptKey.Observer, DeviceScriptStatus.Aborted, exitCode).ConfigureAwait(false);
                    throw;
                }
                catch (Exception ex)
                {
                    // Python exceptions don't mingle well with dotnet exception handling. Therefore specify a dotnet exception
                    // to bubble up to application level exception handling routines.
                    var exceptionMessage = Runner._exceptionOperations.Value!.FormatException(ex);
                    var finalException = new DeviceScriptException(exceptionMessage, ex);
                    await Runner.OnCycleScriptCompleted(_scriptKey.CycleScriptType, _scriptKey.Observer, DeviceScriptStatus.Failed, finalException).ConfigureAwait(false);
                    throw finalException;
                }
                finally
                {
                    // This runs on success, cancellation and failure alike, so a finished request
                    // no longer counts as in process.
                    DecrementCount();
                }
            }

            private void DecrementCount()
            {
                // Exchange returns the previous value, so only the first caller passes this check.
                // For example, Execute decrements, then Dispose sees 1 and returns.
                if (Interlocked.Exchange(ref _decremented, 1) != 0)
                {
                    return;
                }

                Runner.DecrementInProcessCount(_scriptKey.Observer, _scriptKey.CycleScriptType);
            }
        }

        /// <summary>
        /// This runs a compiled device script. Its constructor marks the device type as in process,
        /// and whichever of the finally block and Dispose runs first clears that mark.
        /// </summary>
        private sealed class DeviceScriptExecutionRequest : ScriptExecutionRequest
        {
            private readonly CompiledCode _compiledScript;
            private readonly DeviceScriptType _deviceScriptType;
            private readonly ScriptVariable[] _scriptVariables;
            private int _removed;

            public DeviceScriptExecutionRequest(DeviceScriptType deviceScriptType, CompiledCode compiledScript,
                ScriptVariable[] scriptVariables, DeviceScriptRunner runner) : base(runner)
            {
                _deviceScriptType = deviceScriptType;
                _compiledScript = compiledScript;
                _scriptVariables = scriptVariables;
                // One entry is added per request, so queuing the same type twice leaves two
                // entries.
                ImmutableInterlocked.Update(ref runner._inProcessDeviceScripts,
                    l => l.Add(deviceScriptType));
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (!disposing)
                {
                    return;
                }
                // Only the first removal takes effect, so Dispose after Execute has no further
                // effect.
                RemoveMark();
            }

            private void RemoveMark()
            {
                if (Interlocked.Exchange(ref _removed, 1) != 0)
                {
                    return;
                }

                ImmutableInterlocked.Update(ref Runner._inProcessDeviceScripts, l => l.Remove(_deviceScriptType));
            }

            protected async override Task ExecuteScript(ImmutableList<ScriptVariable> scriptExecutionVariables, CancellationToken cancellationToken)
            {
                try
                {
                    // Handlers run before the scope is built, so variables they add with
                    // AddVariable take part in the merge for this run. This differs from the
                    // snapshot the base class captures.
                    var deviceArgs = await Runner.RaiseDeviceScriptStarting(_deviceScriptType).ConfigureAwait(false);
                    if (deviceArgs is not null && deviceArgs.Cancel)
                    {
                        throw new OperationCanceledException();
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    var combinedVariables = Runner.CombineWithExistingVariables(_scriptVariables);
                    cancellationToken.ThrowIfCancellationRequested();
                    var scriptScope = Runner.GetScope(combinedVariables);
                    cancellationToken.ThrowIfCancellationRequested();
                    Runner._scriptHeader.Value?.Execute(scriptScope);
                    cancellationToken.ThrowIfCancellationRequested();
                    _compiledScript.Execute(scriptScope.InnerScope);
                    await Runner.OnDeviceScriptCompleted(_deviceScriptType, DeviceScriptStatus.Successful).ConfigureAwait(false);
                }
                catch (OperationCanceledException oce)
                {
                    await Runner.OnDeviceScriptCompleted(_deviceScriptType, DeviceScriptStatus.Aborted, oce).ConfigureAwait(false);
                    throw;
                }
                catch (SystemExitException see)
                {
                    // Here too sys.exit is reported as Aborted with its exit code.
                    var exitCode = see.GetExitCode(out _);
                    await Runner.OnDeviceScriptCompleted(_deviceScriptType, DeviceScriptStatus.Aborted, exitCode).ConfigureAwait(false);
                    throw;
                }
                catch (Exception ex)
                {
                    // Python exceptions don't mingle well with dotnet exception handling. Therefore specify a dotnet exception
                    // to bubble up to application level exception handling routines.
                    var exceptionMessage = Runner._exceptionOperations.Value!.FormatException(ex);
                    var finalException = new DeviceScriptException(exceptionMessage, ex);
                    await Runner.OnDeviceScriptCompleted(_deviceScriptType, DeviceScriptStatus.Failed, finalException).ConfigureAwait(false);
                    throw finalException;
                }
                finally
                {
                    // This request's own entry is cleared when it finishes. Entries of other
                    // queued requests of the same type remain.
                    RemoveMark();
                }
            }
        }

        /// <summary>
        /// This runs a custom script whose scope was built at queue time from only the variables
        /// passed in. Shared variables are not merged in, and there is no starting event.
        /// </summary>
        private sealed class CustomScriptExecutionRequest : ScriptExecutionRequest
        {
            private readonly ScriptScopeWrapper _scriptScope;
            private readonly ScriptSourceWrapper _scriptSource;

            public CustomScriptExecutionRequest(ScriptSourceWrapper scriptSource, ScriptScopeWrapper scriptScope,
                DeviceScriptRunner runner) : base(runner)
            {
                _scriptSource = scriptSource ?? throw new ArgumentNullException(nameof(scriptSource));
                _scriptScope = scriptScope ?? throw new ArgumentNullException(nameof(scriptScope));
            }

            protected async override Task ExecuteScript(ImmutableList<ScriptVariable> scriptExecutionVariables, CancellationToken cancellationToken)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The header runs into the prebuilt scope before the source, so the source can
                    // use what the header defines.
                    Runner._scriptHeader.Value?.Execute(_scriptScope);
                    cancellationToken.ThrowIfCancellationRequested();
                    _scriptSource.Execute(_scriptScope);
                    await Runner.OnCustomScriptCompleted(DeviceScriptStatus.Successful).ConfigureAwait(false);
                }
                catch (OperationCanceledException oce)
                {
                    await Runner.OnCustomScriptCompleted(DeviceScriptStatus.Aborted, oce).ConfigureAwait(false);
                    throw;
                }
                catch (SystemExitException see)
                {
                    // sys.exit in a custom script is reported as Aborted with the exit code.
                    var exitCode = see.GetExitCode(out _);
                    await Runner.OnCustomScriptCompleted(DeviceScriptStatus.Aborted, exitCode).ConfigureAwait(false);
                    throw;
                }
                catch (Exception ex)
                {
                    // Python exceptions don't mingle well with dotnet exception handling. Therefore specify a dotnet exception
                    // to bubble up to application level exception handling routines.
                    var exceptionMessage = Runner._exceptionOperations.Value!.FormatException(ex);
                    var finalException = new DeviceScriptException(exceptionMessage, ex);
                    await Runner.OnCustomScriptCompleted(DeviceScriptStatus.Failed, finalException).ConfigureAwait(false);
                    throw finalException;
                }
            }
        }

        /// <summary>
        /// This is the base for every queued execution. Its constructor records the request as
        /// pending, and Execute or Dispose removes that record.
        /// </summary>
        private abstract class ScriptExecutionRequest : QueuedScriptExecution
        {
            private readonly ImmutableList<ScriptVariable> _scriptExecutionVariables;
            private readonly CancellationTokenSource _cancellationTokenSource = new();

            protected ScriptExecutionRequest(DeviceScriptRunner runner)
            {
                // The shared variable list is taken at queue time. A variable added after this
                // point is not part of this captured snapshot.
                _scriptExecutionVariables = runner._scriptVariables;
                Runner = runner;
                // Registering here lets CancelScripts reach a request that has not started yet.
                ImmutableInterlocked.Update(ref runner._pendingScriptExecutions, l => l.Add(this));
            }

            private protected DeviceScriptRunner Runner { get; }

            /// <summary>
            /// Abort cancels only this request's source. Execute links that source with the queue's
            /// token.
            /// </summary>
            public void Abort() => _cancellationTokenSource?.Cancel();

            public async Task Execute(CancellationToken cancellationToken)
            {
                try
                {
                    // The linked token fires on either the queue's token or Abort. The script sees
                    // one token for both.
                    using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancellationTokenSource.Token);
                    // The token is published to script globals so running script code can observe
                    // cancellation. It is reset to None in the finally block, which is safe only
                    // because requests run one at a time.
                    ScriptGlobalsUpdater.SetCancellationToken(linkedSource.Token);
                    await ExecuteScript(_scriptExecutionVariables, linkedSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation, including one rethrown by the subclass after it raised its
                    // completed event, ends the request as cancelled, not as failed.
                    Cancel();
                }
                catch (Exception ex)
                {
                    Complete(TransformException(ex));
                }
                finally
                {
                    // Complete(null) runs on every path, including after Cancel or Complete with
                    // an exception.
                    Complete(null);
                    // Removing the request after it runs keeps HasRunningScript false once the
                    // queue drains.
                    ImmutableInterlocked.Update(ref Runner._pendingScriptExecutions, l => l.Remove(this));
                    ScriptGlobalsUpdater.SetCancellationToken(CancellationToken.None);
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (!disposing)
                {
                    return;
                }
                ImmutableInterlocked.Update(ref Runner._pendingScriptExecutions, l => l.Remove(this));
            }

            protected abstract Task ExecuteScript(ImmutableList<ScriptVariable> scriptExecutionVariables, CancellationToken cancellationToken);

            /// <summary>
            /// A single-inner AggregateException is unwrapped recursively. For example,
            /// Aggregate(Aggregate(X)) is treated as X. An aggregate with zero or two or more inner
            /// exceptions is wrapped as one ScriptException. ScriptException and
            /// DeviceScriptException are passed through unchanged, and anything else is wrapped.
            /// </summary>
            protected virtual Exception TransformException(Exception exception)
            {
                if (exception is AggregateException ae)
                {
                    if (ae.InnerExceptions.Count != 1)
                    {
                        return new ScriptException("The script failed to execute successfully", ae);
                    }
                    return TransformException(ae.InnerExceptions[0]);
                }
                if (exception is ScriptException || exception is DeviceScriptException)
                {
                    return exception;
                }
                return new ScriptException("The script failed to execute successfully", exception);
            }
        }
        #endregion
        #endregion
    }
}

using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using Microsoft.Scripting.Hosting;

namespace ELBELIA.Plugins.Scripting;

/// <summary>
/// Defines a plugin loaded from a python script.
/// </summary>
public class ScriptedAttachment : ScriptedPlugin, IPlotCollectorAttachment
{
    private const string AttachGrainGageMethodName = "attach_grain_gage";
    private const string CompleteCycleMethodName = "complete_cycle";
    private const string CompletePlotMethodName = "complete_plot";
    private const string DetachGrainGageMethodName = "detach_grain_gage";
    private const string HandleCollectionEnabledChangedMethodName = "handle_collection_enabled_changed";
    private const string HandleCollectionModeChangedMethodName = "handle_collection_mode_changed";
    private const string HandleEnterPressMethodName = "handle_enter_press";
    private const string PostCycleHookMethodName = "post_cycle_hook";
    private const string PostPlotHookMethodName = "post_plot_hook";
    private const string PostScriptHookMethodName = "post_script_hook";
    private const string PreCycleHookMethodName = "pre_cycle_hook";
    private const string PrePlotHookMethodName = "pre_plot_hook";
    private const string PreScriptHookMethodName = "pre_script_hook";
    private IPlotCollector? _collector;

    /// <summary>
    /// Initializes a new instance of the <see cref="ScriptedAttachment" /> class.
    /// </summary>
    /// <param name="pluginConfiguration">The plugin configuration.</param>
    /// <param name="scriptEngine">The script engine.</param>
    /// <param name="scriptConfiguration">The script configuration.</param>
    /// <param name="loggerFactory">The logger factory.</param>
    public ScriptedAttachment(PluginConfiguration pluginConfiguration, ScriptEngine scriptEngine, ScriptConfiguration scriptConfiguration, ILoggerFactory loggerFactory)
        : base(pluginConfiguration, scriptEngine, scriptConfiguration, loggerFactory)
    {
    }

    /// <summary>
    /// Attaches to the specified collector asynchronously.
    /// </summary>
    /// <param name="collector">The collector to attach to.</param>
    /// <returns>A task.</returns>
    public Task AttachToCollector(IPlotCollector collector)
    {
        return Task.Run(async () =>
        {
            // If the script header changed since the last load, the plugin is reloaded before any
            // attach wiring happens.
            if (ScriptHeader.HasChanges)
            {
                await LoadPlugin();
            }

            collector.CollectionEnabledChanged += WhenCollectionEnabledChanges;
            collector.CollectionModeChanged += WhenCollectionModeChanges;
            _collector = collector;

            if (collector is IScriptedDevice scriptedDevice)
            {
                foreach (var modulePath in scriptedDevice.ScriptRunner.ModulePaths)
                {
                    AddModulePath(modulePath);
                }

                if (scriptedDevice.ScriptRunner.Variables is not null)
                {
                    foreach (var variable in scriptedDevice.ScriptRunner.Variables)
                    {
                        // These names are reserved for the attachment's own scope variables.
                        // Copying device variables with the same names would overwrite logger and
                        // attachment, and grain_gage is set below.
                        if (variable.VariableName is "logger" or "attachment" or "grain_gage")
                        {
                            continue;
                        }

                        WrapExecution(() => ScriptScope.SetVariable(variable.VariableName, variable.VariableObject));
                    }
                }

                if (scriptedDevice.ScriptRunner.Header is not null)
                {
                    // The device's header runs in this scope after its variables are copied, so
                    // the header can use them.
                    WrapExecution(() => scriptedDevice.ScriptRunner.Header.Execute(ScriptScope, EngineWrapper));
                }
            }

            // The script instance is created only after module paths, variables and the header are
            // in place. grain_gage is then set before attach_grain_gage runs so the script can
            // reach the collector.
            await CreateScriptInstance();
            WrapExecution(() => ScriptScope.SetVariable("grain_gage", collector));
            ExecuteMethod(AttachGrainGageMethodName);
        });
    }

    /// <summary>
    /// Called when a cycle has completed.
    /// </summary>
    /// <param name="observer">The observer that has completed a cycle.</param>
    /// <param name="cycle">The cycle counter. This is an atomic number that increments every time a cycle is run. It restarts 0 when a new plot is started.</param>
    /// <param name="completedCycles">The number of completed cycles. This will increment for two consecutive cycles. For example if observers 1 and 2 are turned on only then the completed cycle number will increment for every cycle.</param>
    /// <param name="flush"><see langword="true"/> to flush any buffered data; otherwise, <see langword="false"/>.</param>
    /// <returns>A task.</returns>
    public Task CompleteCycle(int observer, int cycle, int completedCycles, bool flush)
    {
        // Each hook runs on the thread pool, and its Python method is called through
        // TryExecuteMethod, so a script without that method does not stop the collector.
        return Task.Run(() => TryExecuteMethod(CompleteCycleMethodName, observer, cycle, completedCycles, flush));
    }

    /// <summary>
    /// Called after all observers have completed collecting data for the current cycle and thus the entire plot has been completed.
    /// </summary>
    /// <param name="observer">The last observer in the data collection cycle.</param>
    /// <param name="currentCycle">The current collection cycle.</param>
    /// <param name="completedCycles">The number of cycles completed when the plot was complete.</param>
    public Task CompletePlot(int observer, int currentCycle, int completedCycles)
    {
        return Task.Run(() => TryExecuteMethod(CompletePlotMethodName, observer, currentCycle, completedCycles));
    }

    /// <summary>
    /// Detaches from the specified collector.
    /// </summary>
    /// <param name="collector">The collector to detach from.</param>
    /// <returns>A task.</returns>
    public Task DetachFromCollector(IPlotCollector collector)
    {
        return Task.Run(() =>
        {
            // detach_grain_gage runs while grain_gage is still set in scope; only after that are
            // the handlers removed and the variable cleared.
            TryExecuteMethod(DetachGrainGageMethodName);
            collector.CollectionEnabledChanged -= WhenCollectionEnabledChanges;
            collector.CollectionModeChanged -= WhenCollectionModeChanges;
            _collector = null;
            WrapExecution(() => ScriptScope.SetVariable("grain_gage", default), true);
        });
    }

    /// <summary>
    /// Handles when the ENTER key is pressed.
    /// </summary>
    /// <returns>A task.</returns>
    public Task HandleEnterPress()
    {
        return Task.Run(() => TryExecuteMethod(HandleEnterPressMethodName));
    }

    /// <summary>
    /// Called just after the cycle data collection has completed.
    /// </summary>
    /// <param name="observer">The observer that has completed a cycle.</param>
    /// <param name="cycle">The cycle counter. This is an atomic number that increments every time a cycle is run. It restarts 0 when a new plot is started.</param>
    /// <param name="completedCycles">The number of completed cycles. This will increment for two consecutive cycles. For example if observers 1 and 2 are turned on only then the completed cycle number will increment for every cycle.</param>
    /// <param name="flush"><see langword="true"/> to flush any buffered data; otherwise, <see langword="false"/>.</param>
    /// <returns>A task.</returns>
    public Task PostCycleHook(int observer, int cycle, int completedCycles, bool flush)
    {
        return Task.Run(() => TryExecuteMethod(PostCycleHookMethodName, observer, cycle, completedCycles, flush));
    }

    /// <summary>
    /// Called just after the script or plot has completed.
    /// </summary>
    /// <param name="observer">The last observer in the data collection cycle.</param>
    /// <param name="currentCycle">The current collection cycle.</param>
    /// <param name="completedCycles">The number of cycles completed when the plot was complete.</param>
    /// <returns>A task.</returns>
    public Task PostPlotHook(int observer, int currentCycle, int completedCycles)
    {
        return Task.Run(() => TryExecuteMethod(PostPlotHookMethodName, observer, currentCycle, completedCycles));
    }

    /// <summary>
    /// Called just after a device script has executed.
    /// </summary>
    /// <param name="observer">The observer that the script is executing against.</param>
    /// <param name="scriptType">The type of script.</param>
    /// <param name="scriptStatus">The status of the execution.</param>
    /// <param name="errorCode">An error code for the script if any.</param>
    /// <param name="exception">An exception caused by the script if any.</param>
    public Task PostScriptHook(int observer, CycleScriptType scriptType, DeviceScriptStatus scriptStatus, int errorCode, Exception exception)
    {
        return Task.Run(() => TryExecuteMethod(PostScriptHookMethodName, observer, scriptType, scriptStatus, errorCode, exception));
    }

    /// <summary>
    /// Called just before the cycle data collection starts.
    /// </summary>
    /// <param name="observer">The last observer in the data collection cycle.</param>
    /// <param name="cycle">The cycle counter. This is an atomic number that increments every time a cycle is run. It restarts 0 when a new plot is started.</param>
    /// <param name="completedCycles">The number of completed cycles. This will increment for two consecutive cycles. For example if observers 1 and 2 are turned on only then the completed cycle number will increment for every cycle.</param>
    /// <param name="flush"><see langword="true"/> to flush any buffered data; otherwise, <see langword="false"/>.</param>
    /// <returns>A task.</returns>
    public Task PreCycleHook(int observer, int cycle, int completedCycles, bool flush)
    {
        return Task.Run(() => TryExecuteMethod(PreCycleHookMethodName, observer, cycle, completedCycles, flush));
    }

    /// <summary>
    /// Called just before a plot has executed.
    /// </summary>
    /// <param name="observer">The first script that will be executed in the data collection cycle.</param>
    /// <param name="currentCycle">The current cycle count.</param>
    /// <param name="cyclesCompleted">The total number of cycles that have been run so far.</param>
    /// <returns>A task.</returns>
    public Task PrePlotHook(int observer, int currentCycle, int cyclesCompleted)
    {
        return Task.Run(() => TryExecuteMethod(PrePlotHookMethodName, observer, currentCycle, cyclesCompleted));
    }

    /// <summary>
    /// Called just before attempting to run a device script.
    /// </summary>
    /// <param name="observer">The observer to run the script on.</param>
    /// <param name="scriptType">The type of script.</param>
    /// <returns>A task.</returns>
    public Task PreScriptHook(int observer, CycleScriptType scriptType)
    {
        return Task.Run(() => TryExecuteMethod(PreScriptHookMethodName, observer, scriptType));
    }

    /// <summary>
    /// Configures the script engine to support <c>InvalidGrainGageException</c> imports.
    /// </summary>
    protected override void ConfigureEngine()
    {
        base.ConfigureEngine();

        // Add attachment specific items.
        ScriptHeader.Add("from ELBELIA.Devices import InvalidGrainGageException");
    }

    /// <summary>
    /// Configures the global scope with intrinsic classes.
    /// </summary>
    protected override void ConfigureScope()
    {
        base.ConfigureScope();

        // Add attachment specific items.
        WrapExecution(() => ScriptScope.SetVariable("attachment", this));
    }

    private void WhenCollectionEnabledChanges(object? sender, CollectionEnabledChangedArgs e)
    {
        TryExecuteMethod(HandleCollectionEnabledChangedMethodName, e.NewValue);
    }

    private void WhenCollectionModeChanges(object? sender, EventArgs e)
    {
        // A mode change that arrives after detach has cleared the collector is ignored.
        if (_collector is null)
        {
            return;
        }

        TryExecuteMethod(HandleCollectionModeChangedMethodName, _collector.CollectionMode);
    }
}

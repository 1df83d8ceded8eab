/*
 * Loads, queues and runs scripts of three kinds: device scripts keyed by type, cycle scripts keyed
 * by type and an integer observer, and custom scripts given directly. Scripts are loaded from
 * strings or files, and each queue call accepts extra script variables and returns a
 * QueuedScriptExecution. Module paths, loaded assemblies, runner-wide variables and a script
 * header are held alongside the scripts. Separate starting and completion events cover device and
 * cycle scripts, custom scripts have a completion event, and the runner is disposed
 * asynchronously.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace ELBELIA.Devices.Scripting;

public interface IDeviceScriptRunner : IAsyncDisposable
{
    event EventHandler<ScriptCompletedEventArgs>? CustomScriptCompleted;
    event EventHandler<CycleScriptCompletedEventArgs>? CycleScriptCompleted;
    event EventHandler<CycleScriptStartingEventArgs>? CycleScriptStarting;
    event EventHandler<DeviceScriptCompletedEventArgs>? DeviceScriptCompleted;
    event EventHandler<DeviceScriptStartingEventArgs>? DeviceScriptStarting;
    bool HasRunningScript { get; }
    IScriptHeader Header { get; }
    [NotNull]
    IList<string> ModulePaths { get; }
    bool PreventScriptTimeout { get; set; }
    IList<ScriptVariable> Variables { get; }
    void AddModulePath(string path);
    void AddVariable(ScriptVariable variable);
    Task CancelScripts();
    /// <summary>
    /// Cycle scripts are identified by both type and observer number, so every lookup needs both
    /// values.
    /// </summary>
    bool HasCycleScript(CycleScriptType cycleScriptType, int observer);
    bool HasDeviceScript(DeviceScriptType deviceScriptType);
    /// <summary>
    /// Unlike HasCycleScript, this asks whether such a script is running or waiting in the queue
    /// rather than merely loaded.
    /// </summary>
    bool HasRunningOrQueuedCycleScript(CycleScriptType cycleScriptType, int observer);
    bool HasRunningOrQueuedDeviceScript(DeviceScriptType deviceScriptType);
    void LoadAssembly(string assemblyName);
    void LoadAssembly(Assembly assembly);
    /// <summary>
    /// The script text may be null, as its CanBeNull annotation allows.
    /// </summary>
    void LoadCycleScript(CycleScriptType cycleScriptType, int observer,
        [CanBeNull] [Localizable(false)] string script);
    void LoadCycleScriptFromFile(CycleScriptType cycleScriptType, int observer, string file);
    void LoadDeviceScript(DeviceScriptType deviceScriptType, [CanBeNull] string script);
    void LoadDeviceScriptFromFile(DeviceScriptType deviceScriptType, string file);
    /// <summary>
    /// Custom scripts skip the load step: the text or file is passed straight to the queue call.
    /// </summary>
    QueuedScriptExecution QueueCustomScript(string script, params ScriptVariable[] scriptVariables);
    QueuedScriptExecution QueueCustomScriptFromFile(string file, params ScriptVariable[] scriptVariables);
    QueuedScriptExecution QueueCycleScript(CycleScriptType cycleScriptType, int observer,
        params ScriptVariable[] scriptVariables);
    QueuedScriptExecution QueueDeviceScript(DeviceScriptType deviceScriptType, params ScriptVariable[] scriptVariables);
}

/*
 * Creates IronPython engines and device script runners. Both are loaded with the same four
 * assemblies: this one, the assemblies defining IAppServiceProvider and IDevice, and the assembly
 * of IronPython's builtin module.
 */
using ELBELIA.Devices.Scripting;
using IronPython.Hosting;
using DorneBex.Core;
using System.Reflection;

namespace ELBELIA.Devices;

[Injectable<IScriptingService>(InjectAs.Singleton)]
public sealed class PythonScriptingService : IScriptingService
{
    public Microsoft.Scripting.Hosting.ScriptEngine CreateScriptEngine()
    {
        var engine = Python.CreateEngine();
        // The wrapper only loads assemblies; the caller gets the wrapped engine itself.
        var wrapper = new ScriptEngineWrapper(engine);
        wrapper.LoadAssembly(typeof(PythonScriptingService).Assembly);
        wrapper.LoadAssembly(typeof(IAppServiceProvider).Assembly);
        wrapper.LoadAssembly(typeof(IDevice).Assembly);
        wrapper.LoadAssembly(typeof(IronPython.Modules.Builtin).Assembly);

        return engine;
    }

    public IDeviceScriptRunner CreateScriptRunner()
    {
        // Every call returns a new runner, so each transient resolution gets its own.
        var runner = new DeviceScriptRunner();
        runner.LoadAssembly(typeof(PythonScriptingService).Assembly);
        runner.LoadAssembly(typeof(IAppServiceProvider).Assembly);
        runner.LoadAssembly(typeof(IDevice).Assembly);
        runner.LoadAssembly(typeof(IronPython.Modules.Builtin).Assembly);

        return runner;
    }
}

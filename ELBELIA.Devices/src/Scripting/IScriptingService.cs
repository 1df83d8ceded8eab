using Microsoft.Scripting.Hosting;

namespace ELBELIA.Devices.Scripting;

/// <summary>
/// Creates script engines and device script runners.
/// </summary>
public interface IScriptingService
{
    /// <summary>
    ///     Creates an instance of <see cref="ScriptEngine" />
    /// </summary>
    ScriptEngine CreateScriptEngine();

    /// <summary>
    /// Returns a new, separate runner on each call.
    /// </summary>
    IDeviceScriptRunner CreateScriptRunner();
}

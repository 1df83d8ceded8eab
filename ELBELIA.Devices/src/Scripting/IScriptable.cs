using JetBrains.Annotations;

namespace ELBELIA.Devices.Scripting;

/// <summary>
/// Represents an object that can contain device scripts.
/// </summary>
[PublicAPI]
public interface IScriptable
{
    /// <summary>
    /// Gets the <see cref="ScriptEngine"/> wrapper.
    /// </summary>
    ScriptEngineWrapper EngineWrapper { get; }

    /// <summary>
    /// Gets the <see cref="ScriptHeader"/> object.
    /// </summary>
    ScriptHeader ScriptHeader { get; }
}

namespace ELBELIA.Devices.Scripting;

/// <summary>
/// Represents a type of cycle script.
/// </summary>
public enum CycleScriptType
{
    /// <summary>
    /// The kind of collection cycle that a cycle script runs for.
    /// </summary>
    Plot,
    Strip,
    Flush
}

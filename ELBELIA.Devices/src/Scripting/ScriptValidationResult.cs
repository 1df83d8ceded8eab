namespace ELBELIA.Devices.Scripting;

/// <summary>
/// Represents the state of a script's validation result
/// </summary>
public enum ScriptValidationResult
{
    /// <summary>
    /// Result of checking a script file against what it must contain.
    /// </summary>
    Valid,
    InvalidContent,
    MissingRequiredContent,
    PreviousDefaultExists,
    ModifiedScript,
    MissingScriptFile,
    EmptyContent,
    /// <summary>
    /// Empty content was found and replaced.
    /// </summary>
    EmptyContentReplaced
}

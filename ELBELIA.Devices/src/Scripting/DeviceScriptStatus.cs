namespace ELBELIA.Devices.Scripting;

/// <summary>
/// Represents the result of a script execution.
/// </summary>
public enum DeviceScriptStatus
{
    /// <summary>
    /// A script stopped by cancellation reports Aborted, not Failed.
    /// </summary>
    Failed,
    Aborted,
    Successful
}

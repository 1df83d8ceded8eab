namespace ELBELIA.Devices;

/// <summary>
/// Indicates the preferred style for logging RF commands and responses.
/// </summary>
public enum DiagnosticLoggerStyle
{
    /// <summary>
    /// Log only in diagnostics mode.
    /// </summary>
    DiagnosticsModeOnly,
    /// <summary>
    /// Log only when in data collection mode.
    /// </summary>
    DataCollectionModeOnly,
    /// <summary>
    /// Always log transactions.
    /// </summary>
    Always
}

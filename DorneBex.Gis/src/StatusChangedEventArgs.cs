namespace DorneBex.Gis;

/// <summary>
/// Event arguments for status change events.
/// </summary>
public class StatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new <see cref="StatusChangedEventArgs"/> instance.
    /// </summary>
    /// <param name="status">The status string.</param>
    public StatusChangedEventArgs(string status)
    {
        // The status is stored as given; a null value is not rejected.
        Status = status;
    }

    /// <summary>
    /// Gets the status string describing what is processing.
    /// </summary>
    public string Status { get; }
}

using System.Collections.Generic;

namespace DorneBex.DataSync;

/// <summary>
/// Raised with the sync errors; handlers set Handled to take over reporting them.
/// </summary>
public class SyncFailedEventArgs(IReadOnlyList<CloudSync.SyncError> failures) : SimpleAsyncEventArgs
{
    /// <summary>
    /// Gets the list of failures
    /// </summary>
    public IReadOnlyList<CloudSync.SyncError> Failures { get; } = failures;

    /// <summary>
    /// Set this on the event handler if you are going to handle the error and both show it and ensure that the local copy has all the capabilities from the cloud
    /// </summary>
    public bool Handled { get; set; }
}

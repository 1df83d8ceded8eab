namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Options that allow a user to control some of the nuances related to importer behavior.
/// </summary>
public enum ImportOperationBehavior
{
    /// <summary>
    /// Batch records in 64 kilobyte collections and invoke an event for error handling when errors are encountered.
    /// </summary>
    BatchOnComplete,
    /// <summary>
    /// Batch records incrementally as they get processed. This generally provided better field level error reporting,
    /// but may commit records in a partial state.
    /// </summary>
    IncrementalBatch
}

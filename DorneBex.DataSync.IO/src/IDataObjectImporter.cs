using DorneBex.DataSync.Model.Mutable;

namespace DorneBex.DataSync.IO;

/// <summary>
/// Defines an interface for importing data objects into a data storage service.
/// </summary>
public interface IDataObjectImporter
{
    /// <summary>
    /// Gets the number of records imported in the last operation.
    /// </summary>
    int ImportedRecordCount { get; }
    /// <summary>
    /// Gets the data storage associated with this importer.
    /// </summary>
    IDataStorage Storage { get; }
    /// <summary>
    /// Asynchronously imports the specified bulk data objects into the database.
    /// </summary>
    /// <param name="bulkData">The collection of data objects to be imported.
    /// Cannot be null.
    /// </param>
    /// <returns>A task that represents the asynchronous import operation.
    /// The task completes when all records have been imported.
    /// </returns>
    Task ImportToDatabase(BulkDataObjectImport bulkData);

    /// <summary>
    /// Occurs when the import progress changes, indicating the number of records processed so far.
    /// </summary>
    event EventHandler<ImportProgressEventArgs> ProgressChanged;
}

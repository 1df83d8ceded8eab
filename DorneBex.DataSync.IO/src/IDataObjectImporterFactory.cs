using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.IO;

/// <summary>
/// Defines a factory interface for creating instances of data object importers tied to a specific data storage.
/// </summary>
public interface IDataObjectImporterFactory
{
    /// <summary>
    /// Creates a new instance of an object that implements the IDataObjectImporter interface.
    /// </summary>
    /// <param name="storage">The storage to be used by the created importer.</param>
    /// <param name="logger">The logger to use to trace import activity.</param>
    /// <returns>An instance of an object that implements the IDataObjectImporter interface. The specific type
    /// returned depends on the implementation of the factory.
    /// </returns>
    IDataObjectImporter CreateDataObjectImporter(IDataStorage storage, ILogger logger);
}

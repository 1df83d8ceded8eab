using DorneBex.Core.IO;
using DorneBex.DataSync.IO.Import;

namespace DorneBex.DataSync.IO;

/// <summary>
/// Defines a factory for creating importers and import orchestrators based on specified file paths and import modes.
/// </summary>
public interface IImportFactory
{
    /// <summary>
    /// Asynchronously retrieves an importer that can be used to import importable sources based on the
    /// specified file path and import mode.
    /// </summary>
    /// <param name="filePath">The file path that identifies the source to import.
    /// Cannot be null.
    /// </param>
    /// <param name="isAutoImport">Whether or not the source should be evaluated for automatic configuration
    /// based on the types of files supported by its provider.
    /// </param>
    /// <returns>
    /// An object implementing <see cref="IImportableSourceProvider"/> that can handle the specified
    /// source and mode.
    /// </returns>
    Task<IImportableSourceProvider> GetImporter(
        FilePath filePath,
        bool isAutoImport);

    /// <summary>
    /// Asynchronously creates and returns an import orchestrator for managing data import operations.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation. The task result contains an instance of <see
    /// cref="ImportOrchestrator"/> for coordinating import activities.</returns>
    Task<ImportOrchestrator> GetOrchestrator();
}

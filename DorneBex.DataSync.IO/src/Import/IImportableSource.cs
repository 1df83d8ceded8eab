using System.Collections.Concurrent;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.Gis.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Represents an importable data file of records, which are processed in nested mode against the database.
/// </summary>
public interface IImportableSource
{
    /// <summary>
    /// Gets the means to describe this record in import user interface, if any.
    /// </summary>
    ImportableSourceDescriptor Descriptor { get; }
    /// <summary>
    /// Notification of warnings raised during source processing.
    /// </summary>
    event EventHandler<ImportWarningEventArgs> Warning;
    /// <summary>
    /// Gets the configurablity of the spatial reference of this source, if any.
    /// </summary>
    SpatialReferenceConfigurability SpatialReferenceConfigurability { get; }
    /// <summary>
    /// Gets or sets the spatial reference services made available to the provider.
    /// </summary>
    ISpatialReferenceServices? SpatialServices { get; set; }
    /// <summary>
    /// If any, the list of warnings encountered during instantiation of the source.
    /// </summary>
    IReadOnlyList<string> InitializationWarnings { get; }
    /// <summary>
    /// Gets a list of field descriptors that provide an abstract information about the properties of the records
    /// being imported.
    /// </summary>
    /// <returns>A task that provides a list of field instances describing the records of the source.</returns>
    Task<IReadOnlyList<ImportableField>> GetFields();
    /// <summary>
    /// Gets the parsed records contained within the source.
    /// </summary>
    IAsyncEnumerable<IImportableRecord> GetRecords();
    /// <summary>
    /// Performs validation against a source and returns an error when the source can not be validated.
    /// </summary>
    /// <returns>An ImportFileValidationError instance if validation failed, otherwise null.</returns>
    Task<ImportableSourceValidationError?> ValidateSource();
    /// <summary>
    /// Retrieves the number of records contained in the source.
    /// </summary>
    /// <returns>A task that indicates the number of records contained in the source.</returns>
    Task<int> GetRecordCount();
    /// <summary>
    /// Gets a mapping of informational (not required) metadata, or null if no metadata is available.
    /// </summary>
    Task<IReadOnlyDictionary<string, object?>?> GetMetadata();
    /// <summary>
    /// Gets the style associated with the data being imported. Typically this comes from a MapLayer
    /// definition somewhere within the bundle being imported.
    /// </summary>
    /// <returns>The style information to be imported along with the source.</returns>
    Task<StyleMetaData?> GetStyle();
}

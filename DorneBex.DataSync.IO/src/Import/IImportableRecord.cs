using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.MetaData;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Defines a parsed row/item of a data source that should be imported as a possibly transformed (nested) object.
/// </summary>
public interface IImportableRecord
{
    /// <summary>
    /// Gets the means to describe this record in import user interface, if any.
    /// </summary>
    ImportableRecordDescriptor Descriptor { get; }
    /// <summary>
    /// Retrieves the style associated with the record being imported.
    /// </summary>
    /// <returns>The style to be imported with the record.</returns>
    Task<StyleMetaData?> GetStyle();
}

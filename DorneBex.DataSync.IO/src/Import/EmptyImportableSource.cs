/*
 * Stands in as an importable source with no content. Every query completes at once with an empty
 * result: no metadata, fields or records, a count of zero, and an empty style. It allows no
 * spatial reference configuration and rejects import into any trait. Its Warning event accessors
 * do nothing, so subscribed handlers are never raised.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.Gis.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import;

public class EmptyImportableSource(ImportableSourceDescriptor descriptor) : IImportableSource
{
    public ImportableSourceDescriptor Descriptor { get; } = descriptor;

    public SpatialReferenceConfigurability SpatialReferenceConfigurability =>
        SpatialReferenceConfigurability.None;

    public ISpatialReferenceServices SpatialServices { get; set; }

    #region IImportableSource

    public Task<IReadOnlyDictionary<string, object?>> GetMetadata()
    {
        return Task.FromResult<IReadOnlyDictionary<string, object?>>(new Dictionary<string, object?>());
    }

    public Task<IReadOnlyList<ImportableField>> GetFields()
    {
        return Task.FromResult<IReadOnlyList<ImportableField>>(Array.Empty<ImportableField>());
    }

    public IAsyncEnumerable<IImportableRecord> GetRecords()
    {
        // Turns an empty array into an async sequence that ends at once.
        return (Array.Empty<IImportableRecord>()).ToAsyncEnumerable();
    }

    public Task<int> GetRecordCount()
    {
        return Task.FromResult(0);
    }

    public Task<StyleMetaData> GetStyle()
    {
        return Task.FromResult(StyleMetaData.Empty);
    }

    public event EventHandler<ImportWarningEventArgs> Warning
    {
        add { }
        remove { }
    }

    public IReadOnlyList<string> InitializationWarnings => Array.Empty<string>();

    public bool CanImportInto(Trait trait)
    {
        return false;
    }

    public Task<ImportableSourceValidationError> ValidateSource()
    {
        // Returns the type's default value rather than a constructed error.
        return Task.FromResult(default(ImportableSourceValidationError));
    }

    #endregion
}

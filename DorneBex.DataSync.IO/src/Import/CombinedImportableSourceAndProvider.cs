/*
 * Wraps one provider and one source behind a single object that answers both interfaces.
 * Source-side members such as metadata, fields, records, count, style, validation and warnings
 * forward to the source. Name, source list, source lookup and options forward to the provider. No
 * state is kept beyond the two references, so setting SpatialServices or subscribing to Warning
 * acts directly on the wrapped source.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.Gis.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Combine an <see cref="IImportableSourceProvider"/> and a <see cref="IImportableSource"/> into a single object
/// </summary>
/// <param name="provider">The provider this CombinedImportableSourceAndProvider is providing</param>
/// <param name="source">The source to back the provider</param>
public class CombinedImportableSourceAndProvider(IImportableSourceProvider provider, IImportableSource source) : IImportableSourceProvider, IImportableSource
{
    /// <summary>
    /// Field initializers run in textual order, so these null checks fire before the Descriptor
    /// initializer below dereferences provider and source.
    /// </summary>
    private readonly IImportableSourceProvider _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    private readonly IImportableSource _source = source ?? throw new ArgumentNullException(nameof(source));

    /// <summary>
    /// Built once at construction from the source's id, description and display name. It prefers
    /// the provider's name and falls back to the source's name only when the provider's name is
    /// null.
    /// </summary>
    public ImportableSourceDescriptor Descriptor { get; } = new ImportableSourceDescriptor(source.Descriptor.Id, provider.Name ?? source.Descriptor.Name, source.Descriptor.Description, source.Descriptor.DisplayName);

    public SpatialReferenceConfigurability SpatialReferenceConfigurability => _source.SpatialReferenceConfigurability;

    public ISpatialReferenceServices? SpatialServices
    {
        get => _source.SpatialServices;
        set => _source.SpatialServices = value;
    }

    public Task<IReadOnlyDictionary<string, object?>> GetMetadata() => _source.GetMetadata();
    public Task<IReadOnlyList<ImportableField>> GetFields() => _source.GetFields();
    public IAsyncEnumerable<IImportableRecord> GetRecords() => _source.GetRecords();
    public Task<int> GetRecordCount() => _source.GetRecordCount();
    public Task<StyleMetaData> GetStyle() => _source.GetStyle();
    public event EventHandler<ImportWarningEventArgs>? Warning
    {
        add => _source.Warning += value;
        remove => _source.Warning -= value;
    }
    public IReadOnlyList<string> InitializationWarnings => _source.InitializationWarnings;

    public string Name => _provider.Name;
    public IReadOnlyList<string> Sources => _provider.Sources;
    public Task<IImportableSource> GetSource(string name) => _provider.GetSource(name);
    public Task<ImportableSourceValidationError> ValidateSource() => _source.ValidateSource();

    public ImportOptions Options => _provider.Options;
}

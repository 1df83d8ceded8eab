/*
 * Wraps another importable source and exposes only the fields registered through MapField, keyed
 * by target field name, so GetFields returns nothing until mappings are added. Records from the
 * wrapped source are streamed one at a time, and each is paired with this source's descriptor and
 * the current mapping set. Record count, style, validation, initialization warnings and spatial
 * settings are passed straight through to the wrapped source. When a record type is supplied, the
 * descriptor carries the record type's identity together with the wrapped source's id and name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DorneBex.DataSync.IO.Import;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.IO.Import;

public sealed class MappedImportableSource : ImportableSource
{
    public MappedImportableSource(
        IImportableSource importableSource, 
        ILogger logger,
        RecordType? recordType = default,
        IDataStorage? storage = default)
        : base(logger)
    {
        _importableSource = importableSource;
        // With a record type, the descriptor takes the record type's id, name and description plus
        // the wrapped source's id and name; without one, the wrapped source's descriptor is reused
        // as is.
        Descriptor = recordType != default ?
            new MappedImportableSourceDescriptor(recordType.Id, recordType.Name, recordType.Description,
                importableSource.Descriptor.Id, importableSource.Descriptor.Name)
            : importableSource.Descriptor;
        RecordType = recordType;
        Storage = storage;
    }

    /// <summary>
    /// Removes all mapped fields
    /// </summary>
    public void ClearMappings()
    {
        _mappedFields.Clear();
    }

    public override Task<IReadOnlyList<ImportableField>> GetFields()
    {
        // Returns the target side of every mapping, not the wrapped source's fields; those come
        // from GetSourceFields.
        return Task.FromResult<IReadOnlyList<ImportableField>>(_mappedFields.Values.Select(v => v.TargetField).ToList());
    }

    public MappedImportableField? GetMappedField(string name)
    {
        return _mappedFields.TryGetValue(name, out var field) ? field : null;
    }

    public override Task<IReadOnlyDictionary<string, object?>> GetMetadata()
    {
        // Metadata is always empty here; the wrapped source's metadata is not forwarded.
        return Task.FromResult<IReadOnlyDictionary<string, object?>>(System.Collections.Immutable.ImmutableDictionary<string, object?>.Empty);
    }

    public override async IAsyncEnumerable<IImportableRecord> GetRecords()
    {
        var fields = _mappedFields ?? [];

        await foreach(var record in _importableSource.GetRecords())
        {
            // Each wrapped record is combined with the descriptor and the mapping dictionary, so
            // the mappings registered so far decide what every record exposes.
            yield return MappedImportableRecord.Create(record, Descriptor, fields);
        }
    }

    public override Task<int> GetRecordCount() => _importableSource.GetRecordCount();

    public Task<IReadOnlyList<ImportableField>> GetSourceFields()
    {
        return _importableSource.GetFields();
    }

    public override Task<StyleMetaData?> GetStyle()
    {
        return _importableSource.GetStyle();
    }

    public override IReadOnlyList<string> InitializationWarnings => _importableSource.InitializationWarnings;

    public void MapField(MappedImportableField mappedImportableField)
    {
        if (mappedImportableField == null)
            throw new ArgumentNullException(nameof(mappedImportableField));

        // Routes the field's warnings into this source's Warn before it is stored, including when
        // it is later rejected as a passthrough.
        mappedImportableField.EnableWarnings(Warn);
        var name = mappedImportableField.TargetField.Name;
        // Mappings are unique per target field name; a second mapping for the same name either
        // replaces the first or, for passthroughs, is dropped.
        if (_mappedFields.TryGetValue(name, out var oldMapping))
        {
            if (mappedImportableField is PassThroughMappedImportableField && oldMapping is not PassThroughMappedImportableField)
            {
                //if we have an existing non-passthrough mapping for the 
                //field and attempt to replace with a passthrough, ignore it.
                //its fine to replace the passthrough with another passthrough
                //hence the above check on oldMapping
                Logger.LogWarning($"Mapping already existed for {name}. Will not override with passthrough mapping");
                return;
            }
            else if (!Equals(mappedImportableField, oldMapping))
            {
                Logger.LogWarning($"Replacing existing mapped field {name}");
            }
        }
        _mappedFields[name] = mappedImportableField;
    }

    public override Task<ImportableSourceValidationError?> ValidateSource()
    {
        return _importableSource.ValidateSource();
    }

    public override ImportableSourceDescriptor Descriptor { get; }

    public override SpatialReferenceConfigurability SpatialReferenceConfigurability =>
        _importableSource.SpatialReferenceConfigurability;

    public override DorneBex.Gis.CoordinateSystems.ISpatialReferenceServices? SpatialServices
    {
        get => _importableSource.SpatialServices ?? base.SpatialServices;
        // The assignment goes to both the wrapped source and the base, while the getter prefers
        // the wrapped source's value and falls back to the base only when that is null.
        set => base.SpatialServices = _importableSource.SpatialServices = value;
    }

    public RecordType? RecordType { get; }

    public IDataStorage? Storage { get; }

    #region private fields

    private readonly IImportableSource _importableSource;
    private readonly Dictionary<string, MappedImportableField> _mappedFields = new();

    #endregion

}

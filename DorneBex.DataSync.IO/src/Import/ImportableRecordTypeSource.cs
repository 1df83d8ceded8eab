/*
 * Exposes one record type from a source data storage as an importable source and turns each of its
 * records into a mutable record in the import target. The outer class builds the field list from
 * the record type's traits through the identifier map, streams records wrapped as nested
 * importable records, and counts them with a count-only query. Each nested record's Import
 * overload first settles the record type id, then gets or creates the target record, then imports
 * trait data field by field. Along the way data types may be converted, link targets remapped,
 * attachment copies queued for after the import, and select list items resolved. The identifier
 * map is one instance shared by the source and every record it yields, so MapId calls made while
 * importing one record affect id lookups for later records and links.
 */
using System.Runtime.CompilerServices;
using DorneBex.DataSync.GeoPackage;
using DorneBex.DataSync.IO.Properties;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;
using DorneBex.Gis.CoordinateSystems;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace DorneBex.DataSync.IO.Import;

public class ImportableRecordTypeSource(
    IDataStorage sourceStorage,
    RecordType recordType,
    ImportableDataStorageIdentifierMap idMap,
    string sourceName) : IImportableSource
{
    private readonly ImportableDataStorageIdentifierMap _idMap = idMap;
    /// <summary>
    /// Cached field list; it stays null until the first GetFields call fills it.
    /// </summary>
    private IReadOnlyList<ImportableField>? _fields;

    public RecordType RecordType { get; } = recordType;
    public IDataStorage SourceStorage { get; } = sourceStorage;
    public ImportableSourceDescriptor Descriptor { get; } = idMap.GetOrCreateDescriptor(recordType, sourceName);

    /// <summary>
    /// A positive project SRID means the storage dictates the spatial reference. Zero or a negative
    /// value means it cannot be configured at all.
    /// </summary>
    public SpatialReferenceConfigurability SpatialReferenceConfigurability =>
        SourceStorage.ProjectSrid > 0
            ? SpatialReferenceConfigurability.Fixed
            : SpatialReferenceConfigurability.None;

    public ISpatialReferenceServices? SpatialServices { get; set; }

    /// <summary>
    /// Builds the list once and returns the cached list on later calls. The HashSet drops traits
    /// that the identifier map turns into equal fields, so the list can be shorter than the trait
    /// count, and its order is not guaranteed to follow the trait order.
    /// </summary>
    public async Task<IReadOnlyList<ImportableField>> GetFields()
    {
        if (_fields != null)
            return _fields;
        var traits = await SourceStorage.GetRecordTypeTraits(RecordType);
        var fields = new HashSet<ImportableField>();
        foreach (var tra in traits)
        {
            var field = _idMap.GetImportableField(tra);
            fields.Add(field);
        }

        _fields = fields.ToList();
        return _fields;
    }

    public Task<IReadOnlyDictionary<string, object>?> GetMetadata()
    {
        // Yields null when the record type has no metadata object.
        return Task.FromResult(RecordType.MetaData?.CustomMetaData);
    }

    /// <summary>
    /// Records are wrapped lazily as the storage streams them. Each wrapper keeps a reference to
    /// this source so it can reach the shared identifier map.
    /// </summary>
    public async IAsyncEnumerable<IImportableRecord> GetRecords()
    {
        await foreach (var record in SourceStorage.GetRecords(RecordType))
            yield return new ImportableRecord(record, this);
    }

    public async Task<int> GetRecordCount()
    {
        // The query is filtered to this record type's id only. SearchRecords writes the total into
        // the query's metadata rather than returning it, which is why its result is discarded.
        var query = new RecordQuery { QueryMetaData = new QueryMetaData { CountOnly = true }, RecordTypeFilters = [RecordType.Id] };
        await SourceStorage.SearchRecords(query);
        // A null count, meaning the storage set no total, is reported as zero.
        return (int)(query.QueryMetaData.Count ?? 0);
    }

    public Task<StyleMetaData?> GetStyle()
    {
        return Task.FromResult(RecordType.Style);
    }

    public event EventHandler<ImportWarningEventArgs>? Warning;
    /// <summary>
    /// Always empty, because the constructor does no work that could produce warnings.
    /// </summary>
    public IReadOnlyList<string> InitializationWarnings => Array.Empty<string>();

    protected virtual void RaiseWarning(ImportWarningEventArgs e)
    {
        Warning?.Invoke(this, e);
    }

    /// <summary>
    /// Thin pass-through so the nested record class can reach the map through its source.
    /// ensureUnique is forwarded unchanged.
    /// </summary>
    private string GetDataSyncCompliantId(string sourceId, bool ensureUnique)
    {
        return _idMap.GetDataSyncCompliantId(sourceId, ensureUnique);
    }

    /// <summary>
    /// Only GeoPackage storages are checked. An error is returned only when the converter
    /// explicitly rejects the record type's SRID. A missing converter or a missing SRID only logs a
    /// warning and still passes.
    /// </summary>
    public async Task<ImportableSourceValidationError?> ValidateSource()
    {
        if (SourceStorage is GeoPackageDataStorage geoPackage)
        {
            var converter = geoPackage.GeospatialConverter;
            var srid = RecordType.MetaData?.Srid;
            if (converter is not null && srid.HasValue)
            {
                if (!await converter.IsCoordinateSystemSupported(srid.Value))
                    return new ImportableSourceValidationError($"Coordinate system with id {srid} is not supported.");
            }
            else
            {
                SourceStorage.Logger.LogWarning("Failed to validate record type " + RecordType.Name + " has valid coordinate system in geopackage.");
            }
        }

        return null;
    }

    /// <summary>
    /// Adapts one source record for import. Both Import overloads end in GetRecordToImportInto and
    /// then fill the record's trait data through ImportTraitData.
    /// </summary>
    internal class ImportableRecord(Record record, ImportableRecordTypeSource source) : IRecordImporter, IImportableRecord
    {
        private readonly ImportableRecordTypeSource _source = source;

        public Record SourceRecord { get; } = record;
        /// <summary>
        /// The record date is normalised to UTC for the descriptor.
        /// </summary>
        public ImportableRecordDescriptor Descriptor { get; } = new(record.Id, record.Name, record.Date.UtcDateTime, source.Descriptor);

        public Task<StyleMetaData?> GetStyle()
        {
            return Task.FromResult(SourceRecord.Style);
        }

        /// <summary>
        /// Unmapped import: it always assigns a fresh unique compliant id to the record type and
        /// imports each field onto its own trait, with new ids throughout.
        /// </summary>
        public async Task<MutableRecord> Import(IEnumerable<ImportableField> fields, ImportedRecordTypeMap map, ImportMessageHelper messageHelper)
        {
            map.RecordType.Id = _source.GetDataSyncCompliantId(SourceRecord.RecordTypeId, true);
            var record = await GetRecordToImportInto(map.ImportedData, Descriptor, true, SourceRecord, _source._idMap);
            foreach (var field in fields)
                await ImportTraitData(map, messageHelper, field, field.AsTrait(), record, true);

            return record;
        }

        public async Task<MutableRecord> Import(MappedImportableRecord recordMappings, ImportedRecordTypeMap map, ImportMessageHelper messageHelper)
        {
            // New ids are used only when every mapped field is pass-through or an origin field. An
            // empty mapping also counts as new, because All is true on an empty set.
            var createNew = recordMappings.MappedFields.Values.All(f => f is PassThroughMappedImportableField or MappedOriginField);
            // The record type is renamed only the first time it is seen. When its current id
            // differs from the compliant one, the old id is mapped to the new one before the
            // switch, so references to the old id still resolve.
            if (createNew && !_source._idMap.TryGetMappedId(SourceRecord.RecordTypeId, out _))
            {
                var compliantId = _source.GetDataSyncCompliantId(SourceRecord.RecordTypeId, true);
                if (map.RecordType.Id != compliantId)
                {
                    _source._idMap.MapId(map.RecordType.Id, compliantId);
                    map.RecordType.Id = compliantId;
                }
            }
            var record = await GetRecordToImportInto(map.ImportedData, recordMappings.Descriptor, createNew, SourceRecord, _source._idMap);
            foreach (var item in recordMappings.MappedFields.Values)
            {
                var targetTrait = item.TargetTrait;
                // Origin fields carry no source values. They become a link to the origin record,
                // and the target trait is added to the map if it is absent.
                if (item is MappedOriginField originField)
                {
                    var originTraitData = new MutableLinkTraitData(originField.TargetTrait, null, originField.OriginRecord);
                    var mappedTrait = map.GetRecordTypeTrait(originField.TargetTrait) ??
                                      await map.AddRecordTypeTrait(originField.TargetTrait, null);

                    // This assignment overwrites any data already stored for that trait, with no
                    // merge.
                    record.Data[mappedTrait] = originTraitData;
                    continue;
                }

                // Several source fields can feed the same target trait. The second and later ones
                // go through the merge path in the helper below.
                foreach (var field in item.SourceFields)
                    await ImportTraitData(map, messageHelper, field, targetTrait, record, createNew);
            }

            return record;
        }

        private async Task ImportTraitData(
            ImportedRecordTypeMap map,
            ImportMessageHelper messageHelper,
            ImportableField sourceField,
            Trait targetTrait,
            MutableRecord targetRecord,
            bool createNewIds)
        {
            // Trait data is fetched again for every field, and the matching entry is chosen inside
            // the overload below.
            var data = await SourceRecord.FetchTraitData();
            var (trait, value) = await ImportTraitData(map, data, sourceField, targetTrait, targetRecord, messageHelper, createNewIds);
            // A null trait means the overload skipped the field, whether for no data, a failed
            // conversion or an unresolved value, and has already reported why.
            if (trait is null)
                return;

            // When data already exists for the trait, it is merged or logged, and the method
            // returns. The relationship fix-up and UpdateTrait below are then skipped for this
            // field.
            if (targetRecord.Data.TryGetValue(trait, out var existing))
            {
                if (!TryMergeSourceFieldsToSingleTarget(map, messageHelper, targetTrait, trait, existing, value))
                    map.Storage.Logger.LogWarning($"Target record {targetRecord.Name} already had data for {trait.GetTraitName()} and cannot include {value.Values}");
                return;
            }
            
            targetRecord.Data[trait] = value;
            // If the related record type was imported under a different id, the trait's
            // relationship is pointed at the imported type. A mapped import on an active trait
            // refuses this, logs an error and returns, although the value stored just above stays
            // in place.
            if (targetTrait.RelatedRecordTypeId is not null)
            {
                var relatedRecordInfo = await map.ImportedData.GetMap(targetTrait.RelatedRecordTypeId);
                if (targetTrait.RelatedRecordTypeId != relatedRecordInfo.RecordType.Id)
                {
                    if (!createNewIds && targetTrait.IsActive)
                    {
                        map.Storage.Logger.LogError("Cannot update relationship target type on a mapped import");
                        return;
                    }
                    targetTrait = targetTrait with
                    {
                        RelatedRecordType = relatedRecordInfo.RecordType.ToImmutableObject()
                    };
                }
            }
            // Only new-id imports write trait definitions back to the map, so a mapped import
            // never alters target traits.
            if (createNewIds)
                map.UpdateTrait(targetTrait);
        }

        /// <summary>
        /// Returns true when the new value was folded into the existing data. Returns false when
        /// the field must be skipped, after adding a warning whenever the skipped value has a
        /// description.
        /// </summary>
        private static bool TryMergeSourceFieldsToSingleTarget(
            ImportedRecordTypeMap map,
            ImportMessageHelper messageHelper,
            Trait targetTrait,
            RecordTypeTrait trait,
            IMutableTraitData existing,
            IMutableTraitData value)
        {
            // For list traits, values are appended by concrete data type. New values of the wrong
            // element type are dropped by OfType, and an unlisted data type leaves existing
            // untouched but still reports success. For example, existing [a] plus value [b, c]
            // becomes [a, b, c].
            if (trait.Trait.IsListTrait())
            {
                map.Storage.Logger.LogDebug("Combining multiple source fields into a single list of values");

                switch (existing)
                {
                    case MutableAttachmentTraitData attachments:
                        attachments.Values = [.. attachments.Values, .. value.Values.OfType<AttachmentInfo>()];
                        break;
                    case MutableBlobTraitData blobs:
                        blobs.Values = [.. blobs.Values, .. value.Values.OfType<byte[]>()];
                        break;
                    case MutableBoolTraitData bools:
                        bools.Values = [.. bools.Values, .. value.Values.OfType<bool>()];
                        break;
                    case MutableDateTimeTraitData dates:
                        dates.Values = [.. dates.Values, .. value.Values.OfType<DateTimeOffset>()];
                        break;
                    case MutableDecimalTraitData numbers:
                        // Decimal trait data stores its values as double, so only double values
                        // are appended.
                        numbers.Values = [.. numbers.Values, .. value.Values.OfType<double>()];
                        break;
                    case MutableGenericTraitData generics:
                        generics.Values = [.. generics.Values, .. value.Values];
                        break;
                    case MutableGeospatialTraitData geos:
                        geos.Values = [.. geos.Values, .. value.Values.OfType<GeospatialValue>()];
                        break;
                    case MutableLinkTraitData links:
                        links.Values = [.. links.Values, .. value.Values.OfType<string>()];
                        break;
                    case MutableNumberTraitData numbers:
                        numbers.Values = [.. numbers.Values, .. value.Values.OfType<long>()];
                        break;
                    case MutableStringTraitData strings:
                        strings.Values = [.. strings.Values, .. value.Values.OfType<string>()];
                        break;
                }

                return true;
            }

            // Multiline text is joined with a newline. For example, "north gate" and "locked"
            // become "north gate", Environment.NewLine, "locked".
            if (trait.Trait.DataType == DataType.String && trait.Trait.ValueType == (int)StringValueTypes.MultilineText)
            {
                if (existing is MutableStringTraitData existingString && value is MutableStringTraitData valueString)
                {
                    existingString.Value = $"{existingString.Value}{Environment.NewLine}{valueString.Value}";
                    return true;
                }
            }

            var sourceValues = value.DescribeValues();
            if (!string.IsNullOrEmpty(sourceValues))
                messageHelper.AddWarning($"Found multiple values for {targetTrait.Name}. Skipping {value.Trait.Name} '{sourceValues}'");
            return false;
        }

        /// <summary>
        /// Converts one source field into data for the target trait. It returns the target trait
        /// mapping and the converted data, or a null trait when the field must be skipped, after
        /// any error or warning has already been recorded.
        /// </summary>
        private async Task<(RecordTypeTrait?, IMutableTraitData)> ImportTraitData(
            ImportedRecordTypeMap map,
            IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> data,
            ImportableField sourceField,
            Trait targetTrait,
            MutableRecord targetRecord,
            ImportMessageHelper importMessage,
            bool createNewIds)
        {
            // Source trait ids are made compliant without forcing uniqueness, so they compare
            // equal to the field's trait id. A field with no matching data is skipped silently.
            var trait = data.Values.FirstOrDefault(d => _source.GetDataSyncCompliantId(d.TraitId, false) == sourceField.AsTrait().Id);
            if (trait is null)
                return (null, default!);

            if (targetTrait.IsSubsection())
            {
                map.Storage.Logger.LogError("Importing subsection data is not yet supported");
                importMessage.AddError(Resources.Import_SubsectionNotSupported);
                return (null, default!);
            }

            // A missing target trait is added under an id built from the record type id and the
            // target trait id, for example "RT.T" for record type RT and trait T, then made
            // compliant.
            var targetTraitMapping = map.GetRecordTypeTrait(targetTrait) ??
                await map.AddRecordTypeTrait(targetTrait, _source.GetDataSyncCompliantId($"{map.RecordType.Id}.{targetTrait.Id}", false));

            // The source data is copied before editing so the source record is not changed. A type
            // mismatch is converted through ReservedTraitData, and a failure reports the first
            // value and the target type.
            var converted = trait.Copy(true).ToEditableObject();
            if (converted.DataType != targetTrait.DataType)
            {
                TraitDataBase? updated = null;
                if (!ReservedTraitData.TryConvertDataType(trait, targetTraitMapping.Trait.DataType, ref updated))
                {
                    importMessage.AddError(string.Format(
                        Resources.Import_CannotConvertValue,
                        targetTraitMapping.GetTraitName(),
                        converted.Values.FirstOrDefault(),
                        targetTraitMapping.Trait.DataType));
                    return (null, default!);
                }

                converted = updated!.ToEditableObject();
            }

            converted.Trait = targetTrait;
            if (converted is MutableLinkTraitData link)
            {
                // A link with no values is skipped entirely.
                if (link.ValuesCount == 0)
                    return (null, default!);
                map.Storage.Logger.LogDebug($"Importing link from {targetRecord.Name} ({targetRecord.Id}) to {targetTraitMapping.GetTraitName()} {link.DisplayText} ({link.TargetRecordId})");

                // Link targets are remapped only for new-id imports, or when the first link value
                // already has a mapped id. Otherwise the source ids are kept as they are.
                if (createNewIds || _source._idMap.TryGetMappedId(link.Value, out _))
                {
                    var targetRecords = new List<MutableRecord>();
                    foreach (var targetId in link.Values)
                    {
                        // The embedded target record is used when its id matches. Otherwise the
                        // record is looked up in the source storage, and that lookup may return
                        // null.
                        var existingTarget = targetId == link.TargetRecord?.Id
                            ? link.TargetRecord //usually this should be the target
                            : await _source.SourceStorage.LookupAsync<Record>(targetId); //but fallback to manual lookup

                        //remap the relationship target info in DataSync format
                        var targetRecordTypeDescriptor = await FindLinkedTargetImportSource(existingTarget, _source.SourceStorage, _source._idMap, sourceField);
                        // One unresolved target type drops the whole field, including any targets
                        // already processed in this loop.
                        if (targetRecordTypeDescriptor is null)
                        {
                            importMessage.AddError(string.Format(Resources.Import_FailedToFindLinkTarget, targetRecord.Name, link.DisplayText ?? link.TargetRecord?.Name));
                            map.Storage.Logger.LogError("Failed to find the target record type needed to import a link. It may not be included in the import data");
                            return (null, default!);
                        }

                        // A target id whose record cannot be found is left out of the rewritten
                        // values without any message.
                        if (existingTarget is not null)
                        {
                            map.Storage.Logger.LogDebug($"Found related target to link {targetRecord.Name} ({targetRecord.Id}) to {targetTraitMapping.GetTraitName()} {existingTarget.Name} ({existingTarget.Id})");
                            var targetDescriptor = new ImportableRecordDescriptor(
                                targetId,
                                existingTarget.Name,
                                existingTarget.Date.DateTime,
                                targetRecordTypeDescriptor);
                            // A missing related record type only logs a warning. The target record
                            // is still created.
                            if (!map.ImportedData.TryGetMap(targetTrait.RelatedRecordTypeId, out _))
                                map.Storage.Logger.LogWarning("Failed to find related record type " + targetTrait.RelatedRecordTypeId + " to import");

                            var newTarget = await GetRecordToImportInto(map.ImportedData, targetDescriptor, createNewIds, existingTarget, _source._idMap);
                            targetRecords.Add(newTarget);
                            // Both the record type id and the record id are mapped, so later
                            // records that link to the same target resolve to the same imported
                            // record.
                            _source._idMap.MapId(targetRecordTypeDescriptor.Id, newTarget.RecordTypeId);
                            _source._idMap.MapId(targetId, newTarget.Id);
                        }
                    }
                    // The embedded target is cleared so that only the remapped ids in Values
                    // describe the link.
                    link.TargetRecord = null;
                    link.Values = targetRecords.Select(r => r.Id).ToArray();
                }
            }
            else if (converted is MutableAttachmentTraitData attachmentData)
            {
                map.Storage.Logger.LogDebug($"Import source contained attachments for {targetRecord.Name} ({targetRecord.Id})");
                var attachments = attachmentData.Values;
                // Attachments absent from the source storage are skipped. Present ones are copied
                // only after the import, against the storage passed to the post-import action.
                for (var i = 0; i < attachments.Length; ++i)
                {
                    var attachment = attachments[i];
                    var exists = await _source.SourceStorage.HasAttachment(attachment.Id);
                    if (exists) //if there is data to import
                        map.ImportedData.AddPostImportAction(storage => ImportAttachment(attachment, storage, targetRecord));
                }
            }
            else if (targetTrait.DataType == DataType.String && targetTrait.ValueType == (int)StringValueTypes.SelectList)
            {
                if (converted is not MutableStringTraitData selectData)
                {
                    map.Storage.Logger.LogWarning("Failed to import non string data into a select list");
                    importMessage.AddWarning("Cannot import non-text value as a select list item");
                    return (null, default!);
                }

                var values = selectData.Values;
                //In the case that the source is also a DataSync select list - we may need to import the template data to look up target ids
                if (selectData.ValuesCount == 1 &&
                    selectData.Value?.Contains('[') == true &&
                    selectData.Value.Contains(']') == true)
                {
                    //source value could be a string array - defined as subarray data in templates
                    try
                    {
                        values = JsonConvert.DeserializeObject<string[]>(selectData.Value)!;
                    }
                    catch { }
                }
                for (var i = 0; i < values.Length; ++i)
                {
                    // Trailing whitespace is trimmed before the lookup, and the first match wins.
                    var lookup = await SelectListOptions.FindListItems(map.Storage, values[i].TrimEnd(), targetTraitMapping.Trait, null);
                    var selectItem = lookup.FirstOrDefault()?.ToSelectListData(targetTraitMapping.Trait);
                    if (selectItem is not null)
                    {
                        // The item text is replaced by its id, and the array is written back to
                        // selectData after the loop.
                        values[i] = selectItem.Value.Id;
                        continue;
                    }
                    map.Storage.Logger.LogWarning("'{SelectableValue}' does not exist as a selectable value for '{TraitName}'", values[i], targetTraitMapping.GetTraitName());
                    importMessage.AddWarning($"Cannot import {values[i]} as a select list item");
                    return (null, default!);
                }

                selectData.Values = values;
            }
            else if (trait is StringTraitData selected && selected.ValueType == StringValueTypes.SelectList)
            {
                for (var i = 0; i < selected.ValuesCount; ++i)
                {
                    var selectable = await SelectListOptions.LookupListData(_source.SourceStorage, selected.Values[i], selected.TraitId);
                    // In a mapped import, an item unknown to the source list may already exist in
                    // the target. Its value is then rewritten to the target item's id instead of
                    // importing template data.
                    if (selectable is null && !createNewIds)
                    {
                        var existing = await SelectListOptions.FindListItems(map.Storage, selected.Values[i], targetTraitMapping.Trait, null);
                        selectable = existing.FirstOrDefault()?.ToSelectListData(targetTraitMapping.Trait);
                        if (selectable is not null && converted is MutableStringTraitData newConverted)
                        {
                            //If this data already exists in the target but does not yet have a DataSync id - set it to import using the existing id map
                            newConverted.Values[i] = selectable.Value.Id;
                            continue;
                        }
                    }
                    //selected item may need importing into the database as well
                    if (selectable is not null)
                    {
                        // The source item is re-pointed at the target trait, with the target
                        // trait's owner and updater ids, before it is queued for import.
                        var template = selectable.Data with
                        {
                            TraitId = targetTraitMapping.TraitId
                        };
                        template = template with { OwnedById = targetTraitMapping.OwnedById };
                        template = template with { UpdatedById = targetTraitMapping.UpdatedById };
                        map.ImportedData.AddTemplateData(template);
                    }
                    else
                    {
                        map.Storage.Logger.LogWarning("Failed to import template data for select list item");
                    }
                }
            }

            return (targetTraitMapping, converted!);
        }

        /// <summary>
        /// Resolves the import source descriptor for a link target. It uses the target record's
        /// type, or, when that is unknown, the related record type declared on the source field's
        /// trait. It returns null when neither yields a type.
        /// </summary>
        private async Task<ImportableSourceDescriptor?> FindLinkedTargetImportSource(Record? linkTargetRecord, IDataStorage importSource, ImportableDataStorageIdentifierMap idMap, ImportableField sourceField)
        {
            var targetRecordType = linkTargetRecord?.RecordType;
            if (targetRecordType is null)
            {
                var info = sourceField.AsTrait().RelatedRecordTypeId;
                if (info is not null)
                    targetRecordType = await importSource.LookupAsync<RecordType>(info);
            }
            // A link to this source's own record type reuses the existing descriptor instead of
            // creating a second one.
            if (_source.Descriptor.Id == targetRecordType?.Id)
                return _source.Descriptor;

            return targetRecordType is null ? null : idMap.GetOrCreateDescriptor(targetRecordType, targetRecordType.Name);
        }

        /// <summary>
        /// Copies one attachment after the import. An attachment that is gone from the source is
        /// skipped, and the copy is given the imported record's id before insertion into the target
        /// storage.
        /// </summary>
        private async Task ImportAttachment(AttachmentInfo attachment, IDataStorage targetStorage, MutableRecord targetRecord)
        {
            var original = await _source.SourceStorage.LookupAsync<Attachment>(attachment.Id);
            if (original is not null)
            {
                var updated = original.UpdateWith(null, null, null, false, null, targetRecord.Id);
                await targetStorage.Insert(updated);
            }
        }

        /// <summary>
        /// Gets or creates the target record and copies style, date and metadata from the source
        /// record. A reserved name takes precedence as the id source, with the original id mapped
        /// to the result so links to it still resolve.
        /// </summary>
        private static async Task<MutableRecord> GetRecordToImportInto(
            ImportedDataMap map,
            ImportableRecordDescriptor? targetDescriptor,
            bool createNew,
            Record sourceRecord,
            ImportableDataStorageIdentifierMap idMap)
        {
            var newRecord = await map.GetOrCreateRecord(targetDescriptor);
            newRecord.Style = sourceRecord.Style;
            newRecord.Date = sourceRecord.Date;
            newRecord.MetaData = sourceRecord.MetaData;
            if (sourceRecord.ReservedName is not null)
            {
                newRecord.Id = idMap.GetDataSyncCompliantId(sourceRecord.ReservedName, createNew);
                idMap.MapId(sourceRecord.Id, newRecord.Id);
            }
            else
            {
                newRecord.Id = idMap.GetDataSyncCompliantId(sourceRecord.Id, createNew);
            }
            // The reserved name, or else the source id, is stored on the target record, which
            // keeps the source identity on the imported record.
            newRecord.ReservedName = sourceRecord.ReservedName ?? sourceRecord.Id;

            // The subsection parent id is translated through the same map, using the same
            // uniqueness flag as the record id.
            if (sourceRecord.SubsectionParentId is not null)
                newRecord.SubsectionParentId = idMap.GetDataSyncCompliantId(sourceRecord.SubsectionParentId, createNew);

            return newRecord;
        }
    }
}

/*
 * Copies everything in one IDataStorage into another in dependency order: record types, traits,
 * record type traits, template data, records, attachments, and finally queued links. Each step
 * records the source id and its copy's id in the shared _idMap, and later steps use those pairs to
 * translate references to the target's ids. While records are copied, MigrateTraitData rewrites
 * link trait data. Links whose targets have no copy yet are queued in _deferredLinks.
 * CopyDeferredLinks applies the queued links in one Target transaction once all records exist.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.Data;

public class DataStorageExporter
{
    public DataStorageExporter(IDataStorage source, IDataStorage target)
    {
        Source = source;
        Target = target;
    }
    public IDataStorage Source { get; }

    public IDataStorage Target { get; }

    /// <summary>
    /// Maps each source id to the id of its copy in Target. Every later step reads this map, so a
    /// step can only resolve items copied by the steps before it.
    /// </summary>
    private readonly IdMapper _idMap = new();

    /// <summary>
    /// Link trait data found during CopyRecords whose target records had no copy yet, stored with
    /// its record type trait and the source record that held it. It is drained by
    /// CopyDeferredLinks.
    /// </summary>
    private readonly List<(LinkTraitData link, RecordTypeTrait? targetTrait, Record originalRecord)> _deferredLinks
        = new ();

    /// <summary>
    /// The order matters. Traits and record type traits need mapped record types, and record type
    /// traits also need mapped traits. Template data needs both, records need their type's copy,
    /// attachments need mapped record ids, and deferred links need every record copied.
    /// </summary>
    public async Task ExportAll()
    {
        await CopyRecordTypes();
        await CopyTraits();
        await CopyRecordTypeTraits();
        await CopyTemplateData();
        await CopyRecords();
        await CopyAttachments();
        await CopyDeferredLinks();
    }

    /// <summary>
    /// For each queued link, finds the copied owning record and each copied target through _idMap
    /// and Target lookups. It then resolves the record type trait and writes the link back with the
    /// new targets. Entries that cannot be resolved are logged and skipped.
    /// </summary>
    private async Task CopyDeferredLinks()
    {
        // Nothing was queued, so no transaction is opened.
        if (_deferredLinks.Count == 0)
        {
            return;
        }

        Target.Logger.LogInformation($"Re-applying {_deferredLinks.Count} deferred links");
        await Target.DoInTransaction(async _ =>
        {
            foreach ((LinkTraitData link, RecordTypeTrait? newTargetTrait, Record d) in _deferredLinks)
            {
                if (!_idMap.TryGetId(d.Id, out string? newRecordId))
                {
                    Target.Logger.LogWarning("Failed to find new record to associate deferred link");
                    continue;
                }

                List<Record> newTargetRecords = new();
                foreach (string oldTargetId in link.TargetRecordIds)
                {
                    // An unmapped target ends the scan for this link; targets already collected
                    // are still applied below.
                    if (!_idMap.TryGetId(oldTargetId, out string? newTargetId))
                    {
                        Target.Logger.LogError("Failed to reapply deferred link");
                        break;
                    }

                    if (await Target.LookupAsync<Record>(newTargetId) is { } rec2)
                    {
                        newTargetRecords.Add(rec2);
                    }
                    else
                    {
                        Target.Logger.LogError("Failed to find new deferred link target");
                    }
                }

                // With no resolved targets the link is not written.
                if (newTargetRecords.Count > 0)
                {
                    if (await Target.LookupAsync<Record>(newRecordId) is not { } target)
                    {
                        Target.Logger.LogWarning("Failed to add deferred link to record " + newRecordId);
                        continue;
                    }

                    RecordTypeTrait? resolvedTrait = newTargetTrait;
                    // A null queued trait is rebuilt from the link's own TraitId: mapped trait id,
                    // then the trait in Target, then the record type trait for the copied record's
                    // type.
                    if (resolvedTrait == null)
                    {
                        if (!_idMap.TryGetId(link.TraitId, out string? newTraitId))
                        {
                            Target.Logger.LogWarning("Failed find trait to add deferred link to record " + newRecordId);
                            continue;
                        }

                        if (await Target.LookupAsync<Trait>(newTraitId) is not { } newTrait)
                        {
                            Target.Logger.LogWarning("Failed find trait to add deferred link to record " + newRecordId);
                            continue;
                        }

                        if ((resolvedTrait = await Target.GetRecordTypeTrait(target.RecordType, newTrait, 0)) == null)
                        {
                            Target.Logger.LogWarning("Failed find record type trait to add deferred link to record " + newRecordId);
                            continue;
                        }
                    }

                    // The link is copied with the new target records and bound to the resolved
                    // trait. The copied record is then updated with it.
                    TraitDataBase newData = (link.Copy() with { TargetRecords = newTargetRecords })
                        .WithTrait(resolvedTrait.Trait);
                    target = target.With(resolvedTrait, newData);
                    await Target.Update(target);
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Traits pointing at a record type that has no mapped id yet wait for another pass. Traits
    /// left once a pass maps none of them are skipped.
    /// </summary>
    private async Task CopyTraits()
    {
        var traits = await Source.GetTraits(new TraitQuery());
        while (true)
        {
            List<Trait> deferredCopy = new();
            int copiedCount = 0;
            foreach (var trait in traits)
            {
                string? newRelatedRecordTypeId = null;
                // Traits without a related record type are copied on the first pass.
                if (trait.RelatedRecordTypeId != null && !_idMap.TryGetId(trait.RelatedRecordTypeId, out newRelatedRecordTypeId))
                {
                    deferredCopy.Add(trait);
                    continue;
                }

                // The related record type object is cleared and only the mapped id kept, so the
                // copy refers to the target's record type. A missing ReservedName falls back to
                // the source id.
                Trait? copy = trait.Copy() with
                {
                    RelatedRecordType = null,
                    RelatedRecordTypeId = newRelatedRecordTypeId,
                    ReservedName = trait.ReservedName ?? trait.Id,
                };
                await Target.Insert(copy);

                _idMap.MapId(trait.Id, copy.Id);
                copiedCount++;
            }

            if (deferredCopy.Count <= 0)
            {
                break;
            }

            // Stopping when a pass copies nothing ends the loop even when deferred traits can
            // never be mapped.
            if (copiedCount == 0)
            {
                Target.Logger.LogWarning($"Skipping {deferredCopy.Count} traits whose related record type was not exported");
                break;
            }

            traits = deferredCopy;
        }
    }

    private async Task CopyRecordTypes()
    {
        // The topological order lets most parents be copied before their children. The retry loop
        // covers those that still are not; types left once a pass maps none of them are skipped.
        var recordTypes = await Source.GetRecordTypesSortedTopologically();
        while (true)
        {
            List<RecordType> deferredCopy = new();
            int copiedCount = 0;
            foreach (var type in recordTypes)
            {
                string? newSubSectionParentId = null;
                string? newGroupParentId = null;
                // A type is deferred if either its subsection parent or its group parent has no
                // copy yet; both mapped ids go onto the copy.
                if (type.SubsectionParentId != null && !_idMap.TryGetId(type.SubsectionParentId, out newSubSectionParentId))
                {
                    deferredCopy.Add(type);
                    continue;
                }

                if (type.GroupParentId != null && !_idMap.TryGetId(type.GroupParentId, out newGroupParentId))
                {
                    deferredCopy.Add(type);
                    continue;
                }

                RecordType? copy = type.Copy() with
                {
                    SubsectionParentId = newSubSectionParentId,
                    GroupParentId = newGroupParentId,
                    ReservedName = type.ReservedName ?? type.Id,
                };
                await Target.Insert(copy);

                _idMap.MapId(type.Id, copy.Id);
                copiedCount++;
            }

            if (deferredCopy.Count <= 0)
            {
                break;
            }

            // Example: types A, B and C, where C's group parent is C-later-sorted B. Pass 1 copies
            // A and B and defers C, with copiedCount 2. Pass 2 copies C and the loop ends. A type
            // whose parent is never copied gives a pass with copiedCount 0 and is logged and
            // skipped.
            if (copiedCount == 0)
            {
                Target.Logger.LogWarning($"Skipping {deferredCopy.Count} record types whose parent record type was not exported");
                break;
            }

            recordTypes = deferredCopy;
        }
    }

    private async Task CopyRecordTypeTraits()
    {
        var traits = await Source.GetRecordTypeTraits(new RecordTraitQuery());
        while (true)
        {
            List<RecordTypeTrait> deferredCopy = new();
            int copiedCount = 0;
            foreach (var trait in traits)
            {
                string? newRelatedRecordTypeId = null;
                if (trait.RelatedRecordTypeId != null && !_idMap.TryGetId(trait.RelatedRecordTypeId, out newRelatedRecordTypeId))
                {
                    deferredCopy.Add(trait);
                    continue;
                }

                // The owning record type and trait must already have copies, because GetId throws
                // for an unmapped id. Only the related record type can defer.
                string newRecordTypeId = _idMap.GetId(trait.RecordTypeId);
                string newTraitId = _idMap.GetId(trait.TraitId);

                var newTrait = await Target.LookupAsync<Trait>(newTraitId);
                var newRecordType = await Target.LookupAsync<RecordType>(newRecordTypeId);
                // Both copies must be readable from Target, or the export stops with an exception.
                if (newTrait == null || newRecordType == null)
                {
                    throw new InvalidOperationException("Failed to copy record type trait for export");
                }

                // The copy is rebuilt against the target record type and trait objects, then given
                // the mapped related type id.
                RecordTypeTrait copy = trait.CopyToForm(newRecordType).UpdateTrait(newTrait) with
                {
                    RelatedRecordTypeId = newRelatedRecordTypeId,
                    ReservedName = trait.ReservedName ?? trait.Id,
                };
                await Target.Insert(copy);

                _idMap.MapId(trait.Id, copy.Id);
                copiedCount++;
            }

            if (deferredCopy.Count <= 0)
            {
                break;
            }

            if (copiedCount == 0)
            {
                Target.Logger.LogWarning($"Skipping {deferredCopy.Count} record type traits whose related record type was not exported");
                break;
            }

            traits = deferredCopy;
        }
    }

    private async Task CopyTemplateData()
    {
        var data = await Source.GetTemplateData(new TemplateDataQuery());
        while (true)
        {
            List<TemplateData> deferredCopy = new();
            foreach (TemplateData templateData in data)
            {
                var copy = templateData.Copy();
                // Trait and record type references are remapped only when set. GetId throws if the
                // referenced item was not copied.
                if (templateData.TraitId != null)
                {
                    string newTraitId = _idMap.GetId(templateData.TraitId);
                    copy = copy with { TraitId = newTraitId };
                }

                if (templateData.RecordTypeId != null)
                {
                    string newRecordTypeId = _idMap.GetId(templateData.RecordTypeId);
                    copy = copy with { RecordTypeId = newRecordTypeId };
                }

                copy = copy with { ReservedName = templateData.ReservedName ?? templateData.Id };

                // For selectable values, the data is rebuilt through SelectListData with the
                // target's trait while keeping the ReservedName. If the trait is not found in
                // Target, the plain copy is inserted.
                if (copy.DataType == TemplateDataType.SelectableValue && copy.TraitId != null)
                {
                    // Fix up select list trait
                    var selectListData = copy.ToSelectListData();
                    if (await Target.LookupAsync<Trait>(copy.TraitId) is { } newTrait)
                    {
                        copy = new SelectListData(selectListData.Value, newTrait).Data with
                        {
                            ReservedName = copy.ReservedName,
                        };
                    }
                }
                await Target.Insert(copy);
                _idMap.MapId(templateData.Id, copy.Id);
            }

            if (deferredCopy.Count <= 0)
            {
                break;
            }

            data = deferredCopy;
        }
    }

    private async Task CopyRecords()
    {
        // Record types are walked in the same topological order, and each one's records are
        // retried while a pass still maps some of them; records left after that are skipped.
        foreach (var type in await Source.GetRecordTypesSortedTopologically())
        {
            // Every source record type needs a mapped id here, because GetId throws otherwise.
            string newTypeId = _idMap.GetId(type.Id);
            var newRecordType = await Target.LookupAsync<RecordType>(newTypeId);
            // The first pass reads the source query. Later passes read the deferred records as an
            // async sequence.
            var query = Source.GetRecords(type);
            Target.Logger.LogInformation("Copying " + type.Name + " records");
            while (true)
            {
                List<Record> deferredCopy = new();
                int copiedCount = 0;
                await foreach (Record record in query)
                {
                    string? newSubSectionParentId = null;
                    if (record.SubsectionParentId != null && !_idMap.TryGetId(record.SubsectionParentId, out newSubSectionParentId))
                    {
                        deferredCopy.Add(record);
                        continue;
                    }

                    // A missing target type only fails once a record of that type is reached, so a
                    // type with no records passes.
                    if (newRecordType == null)
                    {
                        throw new InvalidOperationException("Failed to copy record for export");
                    }

                    // MigrateTraitData is handed to ChangeRecordType. It rewrites link data to
                    // target records or queues the link for CopyDeferredLinks.
                    Record copy = await record.ChangeRecordType(newRecordType, Target, MigrateTraitData);
                    // The subsection parent is remapped, and ReservedName falls back to the source
                    // id as for the other copied items.
                    copy = copy.Copy() with
                    {
                        SubsectionParentId = newSubSectionParentId,
                        ReservedName = record.ReservedName ?? record.Id,
                    };
                    await Target.Insert(copy);
                    _idMap.MapId(record.Id, copy.Id);
                    copiedCount++;
                }

                if (deferredCopy.Count <= 0)
                {
                    break;
                }

                if (copiedCount == 0)
                {
                    Target.Logger.LogWarning($"Skipping {deferredCopy.Count} {type.Name} records whose subsection parent was not exported");
                    break;
                }

                query = deferredCopy.ToAsyncEnumerable();
            }
        }
    }

    /// <summary>
    /// Returns false with the data unchanged for anything other than link data. For a link, each
    /// target id is translated to its copy in Target. The first target with no id mapping or no
    /// copy queues the whole link and returns true with null data. Example: a link to x and y where
    /// only x was copied is queued once and returns (true, null, trait).
    /// </summary>
    private async Task<(bool shouldDelete, TraitDataBase? newData, RecordTypeTrait? newTrait)> MigrateTraitData(
        TraitDataBase? data,
        RecordTypeTrait? trait,
        Record original)
    {
        if (data is LinkTraitData link)
        {
            List<Record> newTargetRecords = new();
            foreach (string oldTargetId in link.TargetRecordIds)
            {

                if (!_idMap.TryGetId(oldTargetId, out string? newTargetId))
                {
                    Target.Logger.LogWarning($"Target record {link.DisplayText} ({oldTargetId}) linked to by {trait?.RecordType.Name} {trait?.MetaData?.NameOverride ?? trait?.Trait.Name}: {original.Name} ({original.Id}) has not yet been exported");
                    _deferredLinks.Add((link, trait, original));
                    return (true, null, trait);
                }

                if (await Target.LookupAsync<Record>(newTargetId) is not { } rec2)
                {
                    Target.Logger.LogWarning($"Target record {link.TargetRecordId} linked to by {original.Name} has not yet been exported");
                    _deferredLinks.Add((link, trait, original));
                    return (true, null, trait);
                }

                newTargetRecords.Add(rec2);
            }
            // A link with no target ids keeps its data unchanged.
            if (newTargetRecords.Count > 0)
            {
                link = link with { TargetRecords = newTargetRecords };
            }
            return (true, link, trait);
        }

        return (false, data, trait);
    }

    private async Task CopyAttachments()
    {
        // Pages through source attachments ten at a time, advancing skip by the number read; a
        // page shorter than batchSize ends the loop. Example: 23 attachments are read as pages of
        // 10, 10 and 3, then the loop stops. Exactly 20 attachments need a final empty page.
        int skip = 0;
        const int batchSize = 10;
        while (true)
        {
            int currentBatch = 0;
            await foreach (var attachment in Source.TryEnumerateLocalAttachments(skip, batchSize))
            {
                currentBatch++;
                // Attachments whose record has no copy still count toward paging but are not
                // inserted.
                if (_idMap.TryGetId(attachment.RecordId, out string? newRecordId))
                {
                    var newAttachment = attachment.UpdateWith(recordId: newRecordId);
                    await Target.Insert(newAttachment);
                }
            }

            if (currentBatch < batchSize)
            {
                break;
            }

            skip += currentBatch;
        }
    }

}

/*
 * Represents a typed link from one record to a target record through a record type trait,
 * identified by an id built from those ids and an optional index. Objects created from in-memory
 * records keep them as cached references, while ones built from an entity hold only ids and load
 * related objects on demand through Storage. OnUpdate applies only target and index changes from a
 * new entity.
 */
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Template;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DorneBex.DataSync.Model;

public sealed record Link : UintaObject
{
    private string _targetRecordId;
    int? _index;
    Record? _record;
    Record? _targetRecord;
    RecordTypeTrait? _recordTypeTrait;

    internal Link(LinkEntity entity, ICachedDataStorage storage): base(entity, storage)
    {
        RecordId = entity.RecordId;
        _targetRecordId = entity.TargetRecordId;
        RecordTypeTraitId = entity.RecordTypeTraitId;
    }

    public Link(RecordTypeTrait recordTypeTrait, Record record, Record targetRecord, int? index = null)
        : base(UintaDataType.Link, GenerateLinkId(record, targetRecord, recordTypeTrait, index))
    {
        RecordTypeTraitId = recordTypeTrait.Id;
        RecordId = record.Id;
        _targetRecordId = targetRecord.Id;

        _record = record;
        _targetRecord = targetRecord;
        _recordTypeTrait = recordTypeTrait;

        Index = index;
    }

    private static string GenerateLinkId(Record record, Record targetRecord, RecordTypeTrait recordTypeTrait, int? index)
    {
        var tempLinkId = recordTypeTrait.Id;
        var rId = record.Id;
        var tRId = targetRecord.Id;
        return GenerateLinkId(tempLinkId, rId, tRId, index);
    }

    public static string GenerateLinkId(string recordTypeTraitId, string recordId, string targetRecordId, int? index)
    {
        // Keeps the first character plus the last up to seven characters of the trait id; for
        // "abcdefghij", record "r1", target "r2" and index 3 the id is "adefghijr1r23". A
        // one-character trait id keeps just that character, an empty one adds nothing, and a null
        // index adds nothing at the end.
        var tempLinkId = !string.IsNullOrEmpty(recordTypeTraitId) ? recordTypeTraitId[0] + recordTypeTraitId[^Math.Min(recordTypeTraitId.Length - 1, 7)..] : null;
        return tempLinkId + recordId + targetRecordId + index;
    }
    
    /// <summary>
    /// This is the original method for generating link Ids, but it is poor at avoiding collisions when ids are mostly similar
    /// </summary>
    [Obsolete]
    internal static string GenerateLinkIdOld(string recordTypeTraitId, string recordId, string targetRecordId, int? index)
    {
        var tempLinkId = !string.IsNullOrEmpty(recordTypeTraitId) ? recordTypeTraitId[0] + recordTypeTraitId[^Math.Min(recordTypeTraitId.Length - 1, 7)..] : null;
        // Unlike GenerateLinkId, the record and target ids are cut to their first eight characters
        // and a missing index becomes 0.
        var rI = recordId.Substring(0, Math.Min(recordId.Length, 8));
        var tRI = targetRecordId.Substring(0, Math.Min(targetRecordId.Length, 8));
        var i = index ?? 0;

        return tempLinkId + rI + tRI + i;
    }

    public string RecordId { get; init; }
    public string TargetRecordId
    {
        get => _targetRecordId;
        init => _targetRecordId = value;
    }
    public int? Index {
        get => _index;
        init => _index = value;
    }
    public string RecordTypeTraitId { get; init; }

    /// <summary>
    /// Related objects that have not been loaded count as active.
    /// </summary>
    internal override bool AllExistingRelatedObjectsAreActive => (_record?.IsActive ?? true) && (_targetRecord?.IsActive ?? true) && (_recordTypeTrait?.IsActive ?? true);

    public async Task<RecordTypeTrait> FetchRecordTypeTrait()
    {
        // The ??= keeps the looked-up trait so later calls skip storage.
        return _recordTypeTrait ??= await Storage.LookupAsync<RecordTypeTrait>(RecordTypeTraitId);
    }

    public async Task<Record> FetchRecord()
    {
        return _record ??= await Storage.LookupAsync<Record>(RecordId);
    }

    public async Task<Record> FetchTargetRecord()
    {
        return _targetRecord ??= await Storage.LookupAsync<Record>(TargetRecordId);
    }


    internal override bool OnUpdate(UintaEntityBase entity, ICachedDataStorage storage)
    {
        var newEntity = (LinkEntity)entity;
        bool changed = false;
        if (_targetRecordId != newEntity.TargetRecordId)
        {
            _targetRecordId = newEntity.TargetRecordId;
            // Only the cache is consulted here; if it returns null, FetchTargetRecord loads the
            // target on demand.
            _targetRecord = storage.TryGetFromCache<Record>(_targetRecordId);
            changed = true;
        }
        // Compared before overwriting so the result reflects the old index; RecordId and
        // RecordTypeTraitId are not examined.
        changed |= _index != newEntity.Index;
        _index = newEntity.Index;
        return changed;
    }
}

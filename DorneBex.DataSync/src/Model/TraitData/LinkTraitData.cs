using System.Runtime.CompilerServices;
using System.Text;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.TraitData;

/// <summary>
/// Trait data that stores an linked value(s) to a Linkable template. For example an Office, which is a link to an Institution.
/// </summary>
public partial record LinkTraitData : TraitData<string>
{
    /// <summary>
    /// Cached first target; stays null until a record is passed in, fetched from storage or found
    /// in the cache, so a null here does not mean the link is empty.
    /// </summary>
    Record? _firstTargetRecord;
    /// <summary>
    /// Set only through TargetRecords; while it is null, GetTargetRecords falls back to looking
    /// each id up in storage.
    /// </summary>
    IReadOnlyCollection<Record>? _targetRecords;

    /// <remarks>Constructor for trait value types. Sets initial empty values until <see cref="Record"/> objects are assigned to <see cref="TargetRecords"/>.</remarks>
    public LinkTraitData(Trait trait, params Record[] targetRecords) : this(trait, null, null, targetRecords)
    {
    }

    /// <remarks>Constructor for trait value types. Sets initial empty values until <see cref="Record"/> objects are assigned to <see cref="TargetRecords"/>.</remarks>
    public LinkTraitData(Trait trait, string? id, params Record[] targetRecords) : this(trait, id, null, targetRecords)
    {
    }

    /// <remarks>Constructor for trait value types: the target records' ids are the values.</remarks>
    public LinkTraitData(Trait trait, string? id, string? displayText, params Record[] targetRecords)
        : base(TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, targetRecords.Select(r => r.Id).ToArray(),
            displayText, id), trait, targetRecords.FirstOrDefault()?.Storage ?? trait.Storage)
    {
        _targetRecords = targetRecords;
        _firstTargetRecord = targetRecords.FirstOrDefault();
    }

    /// <summary>Constructor used for single target record referencing.</summary>
    /// <param name="trait">Trait this data is associated with.</param>
    /// <param name="targetRecord">Record to link as data.</param>
    /// <param name="id">Optional Guid id for the item.</param>
    public LinkTraitData(Trait trait, Record targetRecord, string? id = null)
        : base(TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, new[] { targetRecord.Id },
            targetRecord.Name, id), trait, targetRecord.Storage ?? trait.Storage)
    {
        _firstTargetRecord = targetRecord;
    }

    internal LinkTraitData(TraitDataEntity entity, Trait trait, ICachedDataStorage storage, Record? firstTargetRecord) :
        base(entity, trait, storage)
    {
        _firstTargetRecord = firstTargetRecord;
    }

    /// <summary>
    ///     The target Record if the linked record exists and is not in the recycle bin, or null if it does not.
    /// </summary>
    public Record? TargetRecord
    {
        get => _firstTargetRecord;
        init
        {
            // Null is rejected so that DisplayText and ValuesArrayJson always describe a real
            // record after this init.
            _firstTargetRecord = value ?? throw new ArgumentNullException(nameof(TargetRecord),
                "Cannot initialize LinkTraitData with null TargetRecord");
            // The entity is cloned rather than edited because a `with` copy shares it with the
            // original record.
            var traitDataEntity = Entity.Clone();
            traitDataEntity.DisplayText = value.Name;
            // Writes exactly one id, so any earlier multi-link values are replaced; the id is
            // inserted without JSON escaping.
            traitDataEntity.ValuesArrayJson = $"[\"{value.Id}\"]";
            traitDataEntity.Updated = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            Entity = traitDataEntity;
        }
    }

    /// <summary>
    ///     Target record id.
    /// </summary>
    public string? TargetRecordId => Value;

    /// <summary>
    ///     Collection of all Target Record ids.
    /// </summary>
    public IReadOnlyCollection<string> TargetRecordIds => Values;

    /// <summary>
    ///     Collection of all Target Records.
    /// </summary>
    public IReadOnlyCollection<Record>? TargetRecords
    {
        init
        {
            _targetRecords = value;
            // An empty collection leaves the first target null, and Values becomes an empty array.
            _firstTargetRecord = value?.FirstOrDefault();
            // Values is set before the entity is cloned below, because its own init replaces
            // Entity; doing it in the other order would discard the display text written here.
            Values = value?.Select(v => v.Id).ToArray() ?? [];

            var traitDataEntity = Entity.Clone();
            traitDataEntity.DisplayText = GetDisplayText(value);
            traitDataEntity.ValuesArrayJson = MetaDataBase.Serialize(value?.Select(r => r.Id).ToArray() ?? []);
            traitDataEntity.Updated = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            Entity = traitDataEntity;
        }
    }

    /// <summary>The trait value type of the trait as <see cref="LinkValueTypes" />.</summary>
    public LinkValueTypes? ValueType => (LinkValueTypes?)Trait.ValueType;

    /// <summary>
    /// Only checks records held in memory; links known by id alone are treated as active.
    /// </summary>
    internal override bool AllExistingRelatedObjectsAreActive
    {
        get
        {
            var rel = _targetRecords is null || _targetRecords.All(x => x.IsActive);
            return rel && base.AllExistingRelatedObjectsAreActive;
        }
    }

    /// <summary>Enumerates the target record objects.</summary>
    public async IAsyncEnumerable<Record> GetTargetRecords()
    {
        if (_targetRecords != null)
        {
            foreach (var record in _targetRecords)
            {
                yield return record;
            }

            yield break;
        }

        if (Storage == null)
        {
            if (_firstTargetRecord != null)
            {
                yield return _firstTargetRecord;
            }

            yield break;
        }

        // Ids whose lookup returns null are skipped, so fewer records than TargetRecordIds may
        // come back.
        foreach (var targetRecordId in TargetRecordIds)
        {
            // Assumes Storage is an ITemplateStorage; any other storage makes this cast throw.
            Record? record = await Storage.LookupAsync<Record>(targetRecordId);
            if (record != null)
            {
                yield return record;
            }
        }
    }

    /// <summary>
    /// The base call runs first so that TargetRecordId reads the new values when it is compared
    /// below.
    /// </summary>
    internal override void OnUpdate(TraitDataEntity traitDataEntity, ICachedDataStorage storage)
    {
        base.OnUpdate(traitDataEntity, storage);

        // The record list may no longer match the updated ids, so it is dropped and later reads go
        // back to storage.
        _targetRecords = null;
        // The cached first target is kept when its id still matches; otherwise it is replaced from
        // the cache, which may give null, or cleared when there is no cache.
        if (_firstTargetRecord?.Id != TargetRecordId)
        {
            _firstTargetRecord = storage?.Cache != null
                ? storage.TryGetFromCache<Record>(UintaDataType.Record, TargetRecordId)
                : null;
        }
    }

    /// <summary>
    /// Names are joined one per line, for example "A" and "B" give "A" followed by a newline and
    /// "B"; a null collection gives an empty string.
    /// </summary>
    static string GetDisplayText(IEnumerable<Record>? targetRecords)
    {
        if (targetRecords == null) return string.Empty;

        var stringBuilder = new StringBuilder();
        foreach (Record record in targetRecords)
        {
            stringBuilder.AppendLine(record.Name);
        }

        // TrimEnd removes the final newline added by AppendLine, along with any trailing
        // whitespace in the last name.
        return stringBuilder.ToString().TrimEnd();
    }

    /// <summary>
    ///     Uses the target record id to pull the full record from storage, and sets the record.
    /// </summary>
    public async Task<Record?> FetchTargetRecord()
    {
        // Returns the cached record without checking that its id still matches TargetRecordId.
        if (_firstTargetRecord != null)
        {
            return _firstTargetRecord;
        }

        if (Value == null)
        {
            return null;
        }

        if (Storage == null)
        {
            return null;
        }

        // The lookup result is cached even when it is null, so a missing record is looked up again
        // on the next call.
        _firstTargetRecord = await Storage.LookupAsync<Record>(TargetRecordId);
        return _firstTargetRecord;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("LinkTraitData");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("TargetRecord = ");
        builder.Append(TargetRecord);
        builder.Append(", TargetRecordId = ");
        builder.Append(TargetRecordId);
        builder.Append(", TargetRecordIds = ");
        builder.Append(TargetRecordIds);
        builder.Append(", ValueType = ");
        builder.Append(ValueType.ToString());
        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Hashes and Equals use the record fields, not the ids; two instances with the same ids
        // but different loaded state compare as unequal.
        return (base.GetHashCode() * -1521134295 +
                EqualityComparer<Record>.Default.GetHashCode(_firstTargetRecord)) *
            -1521134295 +
            EqualityComparer<IReadOnlyCollection<Record>?>.Default.GetHashCode(_targetRecords);
    }

    /// <inheritdoc />
    public virtual bool Equals(LinkTraitData? other)
    {
        return (object)this == other || (base.Equals(other) &&
                                         EqualityComparer<Record>.Default.Equals(_firstTargetRecord,
                                             other._firstTargetRecord) &&
                                         EqualityComparer<IReadOnlyCollection<Record>?>.Default.Equals(
                                             _targetRecords, other._targetRecords));
    }

    /// <inheritdoc />
    protected LinkTraitData(LinkTraitData original) : base(original)
    {
        // The copy constructor used by `with` shares the loaded records, so copies start with the
        // same cache.
        _firstTargetRecord = original._firstTargetRecord;
        _targetRecords = original._targetRecords;
    }
}

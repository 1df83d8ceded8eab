/*
 * Wraps a TraitDataEntity together with its Trait and keeps the entity's TraitId equal to that
 * trait's Id, both at construction and in WithTrait. Typed subclasses supply the deserialized
 * values and the value count. This base exposes the entity fields, builds descriptions through
 * TraitDataDescription and decides whether the data counts as skipped. Updates go through the
 * sealed OnUpdate override: it checks the entity type, swaps the stored entity, picks a Trait from
 * the cache (or none) when the TraitId changes, then calls the subclass hook. ID changes and
 * copies rebuild the entity with the current Id.
 */
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections;

namespace DorneBex.DataSync.Model.TraitData;

public abstract record TraitDataBase : UintaObject, ITraitData
{
    /// <summary>
    /// IsSkipped needs both this exact display text and zero values, so the marker text alone does
    /// not make data skipped.
    /// </summary>
    public static string SkipCharacter = "Ø";
    private TraitDataEntity _entity;
    private Trait? _trait;

    internal TraitDataBase(TraitDataEntity entity, Trait trait, ICachedDataStorage? storage)
        : base(entity, storage)
    {
        // The constructor rejects any mismatch, so a freshly built instance always has an entity
        // whose TraitId equals the Trait's Id.
        if (entity.TraitId != trait.Id)
        {
            throw new InvalidOperationException("TraitData.TraitId must match Trait.Id");
        }

        _entity = entity;
        Trait = trait;
    }

    /// <summary>
    /// The init accessor lets with-expressions, as in WithTrait and OnCopy, swap the entity on a
    /// copy without touching the original.
    /// </summary>
    new internal TraitDataEntity? Entity { get => _entity; init => _entity = value!; }

    UintaDataType IUintaData.EntityType => UintaDataType.TraitData;

    /// <summary>The trait ID.</summary>
    public string TraitId => Entity!.TraitId;

    /// <summary>The date and time the trait was last updated.</summary>
    public DateTimeOffset UpdatedAt => Entity!.UpdatedAt;

    /// <summary>The data type of the trait.</summary>
    public DataType DataType => Entity!.DataType;

    /// <summary>The display text.</summary>
    public string? DisplayText => Entity!.DisplayText;

    public IEnumerable<string> AsStringValues()
    {
        // With no values the result is empty; otherwise each value's ToString is taken lazily,
        // each time the sequence is enumerated.
        if (!Entity!.HasValues)
        {
            return [];
        }

        return Entity!.GetValues().Select(o => o.ToString()!);
    }

    public string DescribeValues() =>
        TraitDataDescription.Describe(DisplayText, Trait?.ValueType, GetDeserializedValues().Cast<object>());

    protected internal abstract IEnumerable GetDeserializedValues();

    internal abstract void OnUpdate(TraitDataEntity traitDataEntity, ICachedDataStorage? storage);

    /// <summary>
    /// This is true when the Trait is unknown (null) or active, and false only for a known inactive
    /// trait.
    /// </summary>
    internal override bool AllExistingRelatedObjectsAreActive => Trait?.IsActive != false;

    /// <summary>Whether the trait is skipped.</summary>
    [JsonIgnore]
    public bool IsSkipped => DisplayText == SkipCharacter && ValuesCount == 0;

    [JsonIgnore]
    public abstract int ValuesCount { get; }

    object[] ITraitData.GetValues() => Entity!.GetValues();

    /// <summary>The <see cref="Model.Trait"/> (if available).</summary>
    /// <remarks>When loading from a JSON file, this will be null by default unless <see cref="TemplateStorage.CreateAsync(TemplateStorageKind, IDictionary{object, object}?, DataSyncConfiguration?, IServiceProvider?)"/> was used to create the <see cref="ITemplateStorage"/>. JSON deserialization does not have a mechanism to easily provide "parent" information to child objects in nested graphs.</remarks>
    public Trait? Trait { get => _trait; internal init => _trait = value; }

    bool ITraitData.Deleted => Entity!.Deleted;

    /// <summary>
    /// For example, data with TraitId "A" given a trait whose Id is "B" yields a copy holding that
    /// trait and TraitId "B", while the original stays unchanged.
    /// </summary>
    public TraitDataBase WithTrait(Trait trait) =>
        trait == Trait ? this : (this with { Trait = trait }) with { Entity = Entity! with { TraitId = trait.Id } };

    protected override UintaObject OnCopy(UintaObject copy)
    {
        TraitDataBase original = (TraitDataBase)copy;

        //NOTE: Trait is intentionally not copied since we should maintain a single reference
        return original with { _entity = original.Entity! with { Id = original.Id } };
    }

    protected override void OnIdChanged(string? previous, string? id)
    {
        // An Id matching neither the old nor the new value is only logged; the entity still takes
        // the new Id below.
        if (_entity.Id != id && _entity.Id != previous)
        {
            Storage?.Logger.LogError("Unexpected TraitData ID change");
        }

        _entity = _entity with { Id = id };
        base.OnIdChanged(previous, id);
    }

    internal sealed override bool OnUpdate(UintaEntityBase entity, ICachedDataStorage? storage)
    {
        if (entity is not TraitDataEntity traitDataEntity)
        {
            throw new InvalidOperationException($"Cannot update TraitData with entity {entity}");
        }

        // Both conditions must hold to throw, so moving to another TraitId with the same data type
        // is allowed.
        if (Entity != null && TraitId != traitDataEntity.TraitId && Entity.DataType != traitDataEntity.DataType)
        {
            throw new InvalidOperationException("TraitData.TraitId cannot be changed to a trait with a different data type after initialization");
        }

        bool changed = false;
        // Records compare by value, so an equal entity leaves the state alone and the method
        // returns false.
        if (Entity != entity)
        {
            // A new TraitId takes its Trait from the cache, or none, so Trait never names the old
            // trait.
            if (Entity != null && TraitId != traitDataEntity.TraitId)
            {
                _trait = storage?.TryGetFromCache<Trait>(UintaDataType.Trait, traitDataEntity.TraitId);
            }
            _entity = traitDataEntity;
            // The hook runs after _entity is replaced, so subclasses read the new entity.
            OnUpdate(traitDataEntity, storage);
            changed = true;
        }

        // Storage is replaced even when the entity was equal and nothing else changed.
        Storage = storage;

        return changed;
    }

    protected override object GetSerializationObject() => Entity!;

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();

        builder.Append($"{nameof(TraitDataBase)}").Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        // The comma is added only when the base printed members, so the output matches the usual
        // record "{ A = 1, B = 2 }" layout.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append($"{nameof(TraitId)} = ");
        builder.Append(TraitId);
        builder.Append($", {nameof(UpdatedAt)} = ");
        builder.Append(UpdatedAt.ToString());
        builder.Append($", {nameof(DataType)} = ");
        builder.Append(DataType.ToString());
        builder.Append($", {nameof(DisplayText)} = ");
        builder.Append(DisplayText);
        builder.Append($", {nameof(IsSkipped)} = ");
        builder.Append(IsSkipped.ToString());
        builder.Append($", {nameof(ValuesCount)} = ");
        builder.Append(ValuesCount.ToString());
        builder.Append($", {nameof(Trait)} = ");
        builder.Append(Trait);
        return true;
    }
}

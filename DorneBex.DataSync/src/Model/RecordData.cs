/*
 * Bundles a record with one trait, its record-type link, that trait's data and the storage it came
 * from, and exposes the trait data's display text. The generic subtype narrows TraitData to T by
 * casting the value held in the base, and one of its constructors takes the trait from the
 * RecordTypeTrait. Its printing, equality and hashing all run through the base and add only a
 * TraitData entry to the printed text.
 */
using System.Text;
using DorneBex.DataSync.Model.TraitData;

namespace DorneBex.DataSync.Model;

/// <summary>
/// All data associated with a record for current trait.
/// </summary>
public record RecordData : IEquatable<RecordData>
{
    private readonly RecordTypeTrait _recordTypeTrait;
    private readonly Record _record;
    private readonly IDataStorage _storage;
    private readonly Trait _trait;
    private readonly TraitDataBase _traitData;

    /// <summary>
    /// Only subtypes or this assembly can build the base, and each value is stored through its init
    /// setter.
    /// </summary>
    protected internal RecordData(Record record, Trait trait, RecordTypeTrait recordTypeTrait, TraitDataBase traitData, IDataStorage storage)
    {
        Record = record;
        Trait = trait;
        RecordTypeTrait = recordTypeTrait;
        TraitData = traitData;
        Storage = storage;
    }

    public string DisplayValue => TraitData.DisplayText;
    public RecordTypeTrait RecordTypeTrait { get => _recordTypeTrait; init => _recordTypeTrait = value; }
    public Record Record { get => _record; init => _record = value; }
    public IDataStorage Storage { get => _storage; init => _storage = value; }
    public Trait Trait { get => _trait; init => _trait = value; }
    public TraitDataBase TraitData { get => _traitData; init => _traitData = value; }
}

/// <summary>
/// All data associated with a record for specified trait.
/// </summary>
/// <typeparam name="T">The TraitData type for the record.</typeparam>
public record RecordData<T> : RecordData
    where T : TraitDataBase
{
    public RecordData(Record record, Trait trait, RecordTypeTrait recordTypeTrait, T traitData, IDataStorage storage) : base(record, trait, recordTypeTrait, traitData, storage) { }

    /// <summary>
    /// The trait is taken from recordTypeTrait.Trait, so it always matches that link.
    /// </summary>
    public RecordData(Record record, RecordTypeTrait recordTypeTrait, T traitData, IDataStorage storage) : this(record, recordTypeTrait.Trait, recordTypeTrait, traitData, storage) { }

    /// <summary>
    /// This hides the base property: reading casts the base value to T, and init writes the base
    /// field, so both views share one value.
    /// </summary>
    public new T TraitData { get => (T)base.TraitData; init => base.TraitData = value; }

    // Deliberately verbose to match base printing
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("RecordData");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    // Deliberately verbose to match base printing
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("TraitData = ");
        builder.Append(TraitData);
        return true;
    }

    /// <summary>
    /// Hashing is left to the base, so records that compare equal through base.Equals also hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => base.GetHashCode();

    // Deliberately verbose to match base equals
    public virtual bool Equals(RecordData<T>? other) => ReferenceEquals(this, other) || base.Equals(other);

    /// <summary>
    /// Copy constructor used by with-expressions; all state is copied by the base.
    /// </summary>
    protected RecordData(RecordData<T> original) : base(original) { }
}

/*
 * Wraps a date-time trait datum in an editable record whose values are DateTimeOffset items, and
 * turns it back into an immutable DateTimeTraitData on demand. Values are stored as
 * Unix-millisecond numbers. Printing adds DateType after the base members, while equality and
 * hashing defer to the base record.
 */
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using System.Text;

namespace DorneBex.DataSync.Model.Mutable;

public record MutableDateTimeTraitData : MutableTraitData<DateTimeTraitData, DateTimeOffset>
{
    protected override Type EqualityContract => typeof(MutableDateTimeTraitData);

    public MutableDateTimeTraitData(DateTimeTraitData original) : base(original)
    {
    }

    public MutableDateTimeTraitData(Trait trait, string displayText, params DateTimeOffset[] value) : base(trait, displayText, value)
    {
    }

    public DateTimeValueTypes? DateType => (DateTimeValueTypes?)Trait.ValueType;

    protected internal override string ConvertToEntityValue(DateTimeOffset[] values)
    {
        // Each date becomes its count of milliseconds since the Unix epoch before the array is
        // serialized, so 1970-01-01T00:00:01Z is stored as 1000.
        return MetaDataBase.Serialize(Values.Select(d => d.ToUnixTimeMilliseconds()).ToArray());
    }

    protected override DateTimeTraitData CreateNewImmutableObject()
    {
        return new DateTimeTraitData(Trait, Id, DisplayText, Value);
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append("MutableDateTimeTraitData");
        stringBuilder.Append(" { ");
        // PrintMembers here always returns true, so a space always comes before the closing brace.
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("DateType = ");
        builder.Append(DateType.ToString());
        return true;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public virtual bool Equals(MutableDateTimeTraitData? other)
    {
        // Past the reference check, the result rests entirely on the base record, since this type
        // adds no fields of its own.
        return this == (object?)other || base.Equals(other);
    }

    /// <summary>
    /// Copy constructor used by with-expressions; it does nothing more because the type holds no
    /// state beyond the base.
    /// </summary>
    protected MutableDateTimeTraitData(MutableDateTimeTraitData original) : base(original)
    {
    }
}

/*
 * Holds editable geospatial trait data as an array of GeospatialValue items and turns it into an
 * immutable GeoSpatialTraitData when asked. ToString lists the base members and then
 * GeospatialType, which reads the trait's value type. Equality and hashing rely on the base record
 * alone.
 */
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using System.Text;

namespace DorneBex.DataSync.Model.Mutable;

public record MutableGeospatialTraitData : MutableTraitData<GeoSpatialTraitData, GeospatialValue>
{
    protected override Type EqualityContract => typeof(MutableGeospatialTraitData);

    public MutableGeospatialTraitData(GeoSpatialTraitData original) : base(original)
    {
    }

    public MutableGeospatialTraitData(Trait trait, string displayText, params GeospatialValue[] value) : base(trait, displayText, value)
    {
    }

    public GeoSpatialValueTypes? GeospatialType => (GeoSpatialValueTypes?)Trait.ValueType;

    protected override GeoSpatialTraitData CreateNewImmutableObject()
    {
        // The argument order here is display text then Id, the reverse of the sibling types'
        // constructors, so keep it when editing.
        return new GeoSpatialTraitData(Trait, DisplayText, Id, Values);
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append("MutableGeospatialTraitData");
        stringBuilder.Append(" { ");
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
        builder.Append("GeospatialType = ");
        // A null GeospatialType prints as an empty string, because ToString on an empty nullable
        // value returns "".
        builder.Append(GeospatialType.ToString());
        return true;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public virtual bool Equals(MutableGeospatialTraitData? other)
    {
        return this == (object?)other || base.Equals(other);
    }

    protected MutableGeospatialTraitData(MutableGeospatialTraitData original) : base(original)
    {
    }
}

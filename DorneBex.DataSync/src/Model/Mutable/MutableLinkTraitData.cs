/*
 * Edits a link trait datum whose string value is the Id of a target Record, keeping the Record
 * object cached alongside it. Setting TargetRecord also rewrites Value, so the Id and the cached
 * object stay in step. Conversion to LinkTraitData passes no records and copies only the stored
 * Values. Equality and hashing also take the cached record into account.
 */
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using System.Text;

namespace DorneBex.DataSync.Model.Mutable;

public record MutableLinkTraitData : MutableTraitData<LinkTraitData, string>
{
    protected override Type EqualityContract => typeof(MutableLinkTraitData);

    public MutableLinkTraitData(LinkTraitData original) : base(original)
    {
        _targetRecord = original.TargetRecord;
    }

    public MutableLinkTraitData(Trait trait) : base(trait, null)
    {
    }

    public MutableLinkTraitData(Trait trait, string displayText, Record targetRecord) : base(trait, displayText, targetRecord.Id)
    {
        TargetRecord = targetRecord;
    }

    public string? TargetRecordId => Value;

    private Record? _targetRecord;
    public Record? TargetRecord
    {
        get => _targetRecord;
        set
        {
            _targetRecord = value;
            // Setting null clears Value as well, so TargetRecordId also becomes null.
            Value = value?.Id;
        }
    }

    public LinkValueTypes? LinkType => (LinkValueTypes?)Trait.ValueType;

    protected override LinkTraitData CreateNewImmutableObject()
    {
        // Only the Id strings survive conversion; the target record objects are not passed on, so
        // the immutable copy starts with an empty record list.
        return new LinkTraitData(Trait, Id, DisplayText, Array.Empty<Record>()) { Values = Values };
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append("MutableLinkTraitData");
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
        builder.Append("TargetRecordId = ");
        builder.Append(TargetRecordId);
        builder.Append(", TargetRecord = ");
        builder.Append(TargetRecord);
        builder.Append(", LinkType = ");
        builder.Append(LinkType.ToString());
        return true;
    }

    public override int GetHashCode()
    {
        // Mixes in the target record's hash, so links that differ only in their cached record
        // usually hash apart.
        return base.GetHashCode() * -1521134295 + EqualityComparer<Record>.Default.GetHashCode(_targetRecord!);
    }

    public virtual bool Equals(MutableLinkTraitData? other)
    {
        return this == (object?)other || base.Equals(other) && EqualityComparer<Record>.Default.Equals(_targetRecord, other._targetRecord);
    }

    protected MutableLinkTraitData(MutableLinkTraitData original) : base(original)
    {
        _targetRecord = original._targetRecord;
    }
}

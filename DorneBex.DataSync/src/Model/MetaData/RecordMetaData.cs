/*
 * Holds per-record metadata that serializes to JSON through Newtonsoft attributes and replaces the
 * record's generated equality, hashing and printing with hand-written versions that call
 * MetaDataBase first. Equals and GetHashCode combine the base result with this type's fields.
 * CustomMetaData is compared but left out of the hash, which stays consistent because equal
 * objects still hash alike. The protected copy constructor backs with-expressions and copies
 * member references rather than cloning them.
 */
using System.Text;

using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData;

/// <summary>
/// Extended metadata for Dataset
/// </summary>
public record RecordMetaData : MetaDataBase, ICustomMetaData
{
    /// <summary>
    /// Bulk add field.
    /// </summary>
    [JsonProperty("bulk", NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool? IsBulkAddParent { get; init; }

    /// <summary>
    /// Label offset data
    /// </summary>
    [JsonProperty("labelOffset")]
    public LabelOffsetData? LabelOffset { get; init; }

    /// <summary>
    /// Date value of task completion
    /// </summary>
    [JsonProperty("taskComplete")]
    public long? TaskCompletionDate { get; init; }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, object>? CustomMetaData { get; init; }

    /// <summary>
    /// Creates an empty instance.
    /// </summary>
    public RecordMetaData()
    {
    }

    /// <inheritdoc />
    public virtual bool Equals(RecordMetaData? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        // IsCustomMetaDataEqual runs first, so the base and field checks run only when custom
        // metadata matches. LabelOffset goes through static object.Equals, so two nulls count as
        // equal.
        return this.IsCustomMetaDataEqual(other) && base.Equals(other) && Equals(LabelOffset, other.LabelOffset) &&
               TaskCompletionDate == other.TaskCompletionDate && IsBulkAddParent == other.IsBulkAddParent;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        unchecked
        {
            var hashCode = base.GetHashCode();
            // Each field is folded in by multiplying by 397 and XORing. Unchecked lets the product
            // wrap on overflow instead of throwing, and null nullable values hash as 0.
            hashCode = (hashCode * 397) ^ (LabelOffset is not null ? LabelOffset.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ TaskCompletionDate.GetHashCode();
            hashCode = (hashCode * 397) ^ IsBulkAddParent.GetHashCode();
            return hashCode;
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("RecordMetaData");
        sb.Append(" { ");
        // PrintMembers here always returns true, so the output always has a space before the
        // closing brace.
        if (PrintMembers(sb))
            sb.Append(' ');

        sb.Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");

        builder.Append("IsBulkAddParent = ");
        builder.Append((IsBulkAddParent).ToString());
        builder.Append(", LabelOffset = ");
        builder.Append(LabelOffset);
        builder.Append(", TaskCompletionDate = ");
        builder.Append((TaskCompletionDate).ToString());
        builder.Append(", CustomMetaData = ");
        builder.Append(CustomMetaData);
        return true;
    }

    /// <inheritdoc />
    protected RecordMetaData(RecordMetaData original) : base(original)
    {
        this.IsBulkAddParent = original.IsBulkAddParent;
        this.LabelOffset = original.LabelOffset;
        this.TaskCompletionDate = original.TaskCompletionDate;
        this.CustomMetaData = original.CustomMetaData;
    }
}

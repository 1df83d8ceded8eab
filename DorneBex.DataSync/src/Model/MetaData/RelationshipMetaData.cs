using System.Runtime.CompilerServices;
using System.Text;

using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData;

/// <summary>
/// Extended metadata for linking to another Record
/// </summary>
public record RelationshipMetaData
{
    /// <summary>
    /// <see langword="true"/> to illicit a "New Records" action; otherwise, <see langword="false"/>.
    /// </summary>
    [JsonProperty("newOnly", NullValueHandling = NullValueHandling.Ignore)]
    public bool? NewRecordsOnly { get; init; }

    /// <summary>
    /// <see langword="true"/> to illicit a "Existing Records" action; otherwise, <see langword="false"/>.
    /// </summary>
    [JsonProperty("existingOnly", NullValueHandling = NullValueHandling.Ignore)]
    public bool? ExistingRecordsOnly { get; init; }

    /// <summary>
    /// <see langword="true"/> to illicit a "Existing Records" action and be read-only if prepopulated; otherwise, <see langword="false"/>.
    /// </summary>
    [JsonProperty("readOnly", NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsReadOnlyWhenPrePopulated { get; init; }

    /// <summary>
    /// <see langword="true"/> to complete the task once captured; otherwise, <see langword="false"/>.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? CompletesTask { get; init; }

    /// <summary>
    /// Creates an empty instance.
    /// </summary>
    public RelationshipMetaData()
    {
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("RelationshipMetaData");
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');

        sb.Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        // Printing nested records can recurse deeply. This throws
        // InsufficientExecutionStackException instead of letting the process overflow its stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("NewRecordsOnly = ");
        // A null flag prints as empty text, for example "NewRecordsOnly = , ExistingRecordsOnly =
        // True".
        builder.Append((NewRecordsOnly).ToString());
        builder.Append(", ExistingRecordsOnly = ");
        builder.Append((ExistingRecordsOnly).ToString());
        builder.Append(", IsReadOnlyWhenPrePopulated = ");
        builder.Append((IsReadOnlyWhenPrePopulated).ToString());
        builder.Append(", CompletesTask = ");
        builder.Append((CompletesTask).ToString());
        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Mixing in EqualityContract, which is the runtime type, keeps a derived record from
        // hashing like this one when the flags match. Each step multiplies by -1521134295 and adds
        // the next flag's hash; null flags add 0.
        return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode(this.NewRecordsOnly)) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode(this.ExistingRecordsOnly)) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode(this.IsReadOnlyWhenPrePopulated)) * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode(this.CompletesTask);
    }

    /// <inheritdoc />
#pragma warning disable IDE0060
    public virtual bool Equals(RelationshipMetaData? other)
    {
        // The EqualityContract check makes an instance of a derived record unequal to this type
        // even when all four flags match. Null and unset flags compare equal to each other.
        return ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<bool?>.Default.Equals(this.NewRecordsOnly, other.NewRecordsOnly) && EqualityComparer<bool?>.Default.Equals(this.ExistingRecordsOnly, other.ExistingRecordsOnly) && EqualityComparer<bool?>.Default.Equals(this.IsReadOnlyWhenPrePopulated, other.IsReadOnlyWhenPrePopulated) && EqualityComparer<bool?>.Default.Equals(this.CompletesTask, other.CompletesTask));
    }

#pragma warning restore IDE0060

    /// <inheritdoc />
    protected RelationshipMetaData(RelationshipMetaData original)
    {
        // Copy constructor for `with`. All four members are values, so the copy shares nothing
        // with the original.
        this.NewRecordsOnly = original.NewRecordsOnly;
        this.ExistingRecordsOnly = original.ExistingRecordsOnly;
        this.IsReadOnlyWhenPrePopulated = original.IsReadOnlyWhenPrePopulated;
        this.CompletesTask = original.CompletesTask;
    }
}

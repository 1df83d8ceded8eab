/*
 * Describes a custom key with a display name, an optional numeric alias and an optional replace
 * flag, serialized under the JSON names "key", "numericAlias" and "replace". Equality, hashing and
 * printing are written out explicitly. Equals also requires the same EqualityContract, so an
 * instance of a derived record never equals a plain CustomKey even when all three values match.
 */
using System.Text;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData;

/// <summary>
/// Custom key data.
/// </summary>
public record CustomKey(string DisplayKey, int? NumericAlias = null, bool? IsReplace = null)
{
    /// <inheritdoc />
    protected virtual Type EqualityContract => typeof(CustomKey);

    /// <summary>
    /// The key that is displayed to the field.
    /// </summary>
    [JsonProperty("key")]
    public string DisplayKey { get; init; } = DisplayKey;
    
    /// <summary>
    /// The alternative numeric key.
    /// </summary>
    [JsonProperty("numericAlias")]
    public int? NumericAlias { get; init; } = NumericAlias;
    
    /// <summary>
    /// Should replace all key rather than appending to it.
    /// </summary>
    [JsonProperty("replace")]
    public bool? IsReplace { get; init; } = IsReplace;

    /// <inheritdoc />
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(nameof(CustomKey));
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
            stringBuilder.Append(' ');
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <inheritdoc />
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        builder.Append("DisplayKey = ");
        builder.Append(DisplayKey);
        builder.Append(", NumericAlias = ");
        // A null NumericAlias or IsReplace prints as an empty string, giving for example
        // "NumericAlias = , IsReplace = ".
        builder.Append(NumericAlias.ToString());
        builder.Append(", IsReplace = ");
        builder.Append(IsReplace.ToString());
        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Null values hash to 0 through the default comparers. Each step multiplies by -1521134295
        // and wraps on overflow, so the order of the fields changes the result.
        return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) 
                 * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DisplayKey)) 
                * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(NumericAlias)) 
               * -1521134295 + EqualityComparer<bool?>.Default.GetHashCode(IsReplace);
    }

    /// <inheritdoc />
    public virtual bool Equals(CustomKey? other)
    {
        // && binds tighter than ||, so the same instance matches at once, while any other instance
        // must be non-null and match on every field.
        return ReferenceEquals(this, other)
               || other != null 
                  && EqualityContract == other.EqualityContract 
                  && EqualityComparer<string>.Default.Equals(DisplayKey, other.DisplayKey) 
                  && EqualityComparer<int?>.Default.Equals(NumericAlias, other.NumericAlias) 
                  && EqualityComparer<bool?>.Default.Equals(IsReplace, other.IsReplace);
    }

    /// <inheritdoc />
    protected CustomKey(CustomKey original)
    {
        // Copy constructor used by `with` expressions. It copies all three values before the init
        // overrides are applied.
        DisplayKey = original.DisplayKey;
        NumericAlias = original.NumericAlias;
        IsReplace = original.IsReplace;
    }
}

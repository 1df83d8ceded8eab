using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Template;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData;

/// <summary>
/// Represents an option in a select list.
/// </summary>
public record SelectListItem : IEquatable<SelectListItem>
{
    /// <summary>
    /// Creates an option from its text.
    /// </summary>
    /// <param name="text">
    /// The option text.
    /// </param>
    /// <remarks>
    /// ID is set from <see cref="GenerateSelectListItemId(string)"/>
    /// </remarks>
    public SelectListItem(string text)
        : this(GenerateSelectListItemId(text), text)
    {
    }

    /// <summary>
    /// JSON constructor
    /// </summary>
    /// <param name="id">The ID of the option</param>
    /// <param name="text">The option text</param>
    [JsonConstructor]
    public SelectListItem(string? id, string text)
    {
        Id = id;
        Text = text;
    }

    /// <summary>
    /// All additional attributes added to the input wrapping the selected option.
    /// </summary>
    /// <remarks>
    /// Only:
    /// Letters (a-z)
    /// Numbers(0-9), or with a "-" or "_".
    /// must be used.
    /// are serialized, such as the option background color.
    /// </remarks>
    [JsonProperty("attributes")]
    public IReadOnlyDictionary<string, string?>? AdditionalAttributes { get; init; }

    /// <summary>
    /// The background color of the select text.
    /// </summary>
    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
    public string? Color { get; init; }

    /// <summary>
    /// The icon for the selection, displaying to its right.
    /// </summary>
    [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
    public int? Icon { get; init; }

    /// <summary>
    /// The ID of the item from storage.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; init; }

    /// <summary>
    /// The display text.
    /// </summary>
    [JsonProperty("text")]
    public string Text { get; init; }

    /// <summary>
    /// This should be set for one select list item to be the default selection.
    /// </summary>
    [JsonProperty("default", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool Default { get; init; }

    /// <summary>
    /// Generates a identifier using <see cref="JsonSerializeHelper.NormalizeId(string?, bool, bool)"/> and falls back to <see cref="UintaId.New(int)"/>
    /// </summary>
    /// <param name="text">The select list item text</param>
    /// <returns>A string.</returns>
    public static string GenerateSelectListItemId(string text)
    {
        // NormalizeId may return null for text that yields no usable ID, so a random six-character
        // ID is used instead; two items with such text will then get different IDs.
        return JsonSerializeHelper.NormalizeId(text, false, true) ?? UintaId.New(6);
    }

    /// <inheritdoc />
    public virtual bool Equals(SelectListItem? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // EqualityContract is compared first so a derived record never equals a base instance,
        // keeping the symmetry that the compiler-generated record equality would have given.
        return EqualityContract == other.EqualityContract
            && Id == other.Id
            && Text == other.Text
            && Color == other.Color
            && Icon == other.Icon
            && Default == other.Default
            && AttributesEqual(AdditionalAttributes, other.AdditionalAttributes);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // XOR combines the pair hashes independently of enumeration order, so dictionaries equal
        // under AttributesEqual always hash alike.
        int attributesHash = 0;
        if (AdditionalAttributes != null)
        {
            foreach (var (key, value) in AdditionalAttributes)
            {
                attributesHash ^= HashCode.Combine(key, value);
            }
        }

        // Color, Icon and Default take part in equality, so the same option with a generated
        // colour does not equal the uncoloured one.
        return HashCode.Combine(EqualityContract, Id, Text, Color, Icon, Default, attributesHash);
    }

    private static bool AttributesEqual(IReadOnlyDictionary<string, string?>? a, IReadOnlyDictionary<string, string?>? b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        // A null dictionary counts as zero entries, so null and an empty dictionary compare equal;
        // GetHashCode gives 0 for both, which keeps the two consistent.
        int aCount = a?.Count ?? 0;
        int bCount = b?.Count ?? 0;
        if (aCount != bCount)
        {
            return false;
        }

        // Counts are already equal here, so either side being null means both are empty.
        if (a is null || b is null || a.Count == 0)
        {
            return true;
        }

        // Order both sides by key so the comparison doesn't depend on the order the dictionaries enumerate in.
        return a.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Zip(b.OrderBy(p => p.Key, StringComparer.Ordinal))
            .All(pair => string.Equals(pair.First.Key, pair.Second.Key, StringComparison.Ordinal)
                      && string.Equals(pair.First.Value, pair.Second.Value, StringComparison.Ordinal));
    }

    /// <summary>
    /// Generates the <see cref="Color"/> property from <see cref="SelectListOptions.GenerateColorForItem(SelectListItem)"/>
    /// </summary>
    /// <returns>The generated select list item.</returns>
    public SelectListItem GenerateColor()
    {
        var color = SelectListOptions.GenerateColorForItem(this);
        // Returns a copy; the original item is unchanged because the record is immutable.
        return this with { Color = color };
    }
}

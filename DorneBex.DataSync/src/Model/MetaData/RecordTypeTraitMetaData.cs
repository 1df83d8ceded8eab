namespace DorneBex.DataSync.Model.MetaData;

using System.Text;

using Newtonsoft.Json;

/// <summary>
/// Extended metadata for Field
/// </summary>
public record RecordTypeTraitMetaData : MetaDataBase
{
    /// <summary>
    /// Extended metadata for a field of DataType DateType.
    /// </summary>
    [JsonProperty("date")]
    public DateTraitMetaData? DateMetaData { get; init; }

    /// <summary>
    /// Extended metadata for a field of DataType DecimalType.
    /// </summary>
    [JsonProperty("decimal")]
    public DecimalTraitMetaData? DecimalMetaData { get; init; }

    /// <summary>
    /// Default values for trait.
    /// </summary>
    [JsonProperty("default")]
    public DefaultValueMetaData? DefaultValue { get; init; }

    /// <summary>
    /// Description of the trait. May be <see langword="null"/>.
    /// </summary>
    [JsonProperty("desription")]
    public string? DescriptionOverride { get; init; }

    /// <summary>
    /// Name of the trait used when uploading TaskData. May be <see langword="null"/>.
    /// </summary>
    [JsonProperty("exportName", NullValueHandling = NullValueHandling.Ignore)]
    public string? ExportNameOverride { get; init; }

    /// <summary>
    /// <see langword="true"/> to hide field; otherwise, shown.
    /// </summary>
    [JsonProperty("hidden", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool Hidden { get; init; }

    /// <summary>
    /// <see langword="true"/> to use the field as label; otherwise, <see langword="false"/>.
    /// </summary>
    [JsonProperty("label", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool Label { get; init; }

    /// <summary>
    /// Name of the trait. May be <see langword="null"/>.
    /// </summary>
    [JsonProperty("name")]
    public string? NameOverride { get; init; }

    /// <summary>
    /// Extended metadata for a field of DataType NumericType.
    /// </summary>
    [JsonProperty("numeric")]
    public NumericTraitMetaData? NumericMetaData { get; init; }

    /// <summary>
    /// Extended metadata for a field of DataType RelationshipType.
    /// </summary>
    [JsonProperty("relation")]
    public RelationshipMetaData? RelationshipMetaData { get; init; }

    /// <summary>
    /// Units metadata for the field.
    /// </summary>
    [JsonProperty("units", NullValueHandling = NullValueHandling.Ignore)]
    public UnitsMetaData? UnitsMetaData { get; init; }

    /// <summary>
    /// <see langword="true"/> to cause the required indicator to be shown; otherwise, <see langword="false"/>.
    /// </summary>
    [JsonProperty("required", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool Required { get; init; }

    /// <summary>
    /// Conditional action meta data.
    /// </summary>
    public ConditionalActionMetaData? ConditionalLogic { get; init; }

    /// <summary>
    /// Boolean whether the field is frozen in order editor
    /// </summary>
    [Obsolete]
    public bool? Frozen { get; init; }

    /// <summary>
    /// The font awesome icon associated with this table field.
    /// </summary>
    public int? Icon { get; init; }

    /// <summary>
    /// Collection of defined options of type <c>System.String</c> for fields of <see cref="PickerMode">multiple or singler choice</see> picker mode.
    /// </summary>
    public string[]? SelectableValues { get; init; }

    /// <summary>
    /// Creates an empty instance.
    /// </summary>
    public RecordTypeTraitMetaData()
    {
    }

    /// <inheritdoc />
    public virtual bool Equals(RecordTypeTraitMetaData? other)
    {
        // A null argument is never equal. Equals(object) and == generated for the record arrive
        // here.
        if (other is null)
            return false;
        // Same instance is equal without walking the members.
        if (ReferenceEquals(this, other))
            return true;
        // For the nested metadata types, == is the record operator and compares by value. Strings
        // compare ordinally, so "Name" and "name" differ. SelectableValues is checked last because
        // it is the only element-by-element walk.
        return base.Equals(other)
               && this.DateMetaData == other.DateMetaData && this.DecimalMetaData == other.DecimalMetaData
               && this.DefaultValue == other.DefaultValue && this.DescriptionOverride == other.DescriptionOverride
               && this.ExportNameOverride == other.ExportNameOverride && this.Hidden == other.Hidden
               && this.Label == other.Label && this.NameOverride == other.NameOverride
               && this.NumericMetaData == other.NumericMetaData
               && this.RelationshipMetaData == other.RelationshipMetaData
               && this.UnitsMetaData == other.UnitsMetaData
               && this.Required == other.Required
               && this.ConditionalLogic == other.ConditionalLogic
               && this.Icon == other.Icon
               && selectableValuesMatch();


        // Both arrays must match in length and order. A null array and an empty one are not equal.
        bool selectableValuesMatch()
        {
            // short circuit comparison
            if (SelectableValues == other?.SelectableValues)
                return true;
            // Both sides are non-null here, so SequenceEqual cannot be handed null.
            if (SelectableValues is not null &&
                other?.SelectableValues is not null)
                return SelectableValues.SequenceEqual(other.SelectableValues);

            // Only one side is null at this point.
            return false;
        }
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        unchecked
        {
            // The Hash helper maps a null member to 0, so each line stays a plain multiply-xor. An
            // unset nested record and an unset string both add nothing before the next multiply.
            var hashCode = base.GetHashCode();
            hashCode = (hashCode * 397) ^ Hash(this.DateMetaData);
            hashCode = (hashCode * 397) ^ Hash(this.DecimalMetaData);
            hashCode = (hashCode * 397) ^ Hash(this.DefaultValue);
            hashCode = (hashCode * 397) ^ Hash(this.DescriptionOverride);
            hashCode = (hashCode * 397) ^ Hash(this.ExportNameOverride);
            // Because the helper is generic, bool and int? members are hashed without boxing.
            // Hash(false) is 0, the same as a missing reference.
            hashCode = (hashCode * 397) ^ Hash(this.Hidden);
            hashCode = (hashCode * 397) ^ Hash(this.Label);
            hashCode = (hashCode * 397) ^ Hash(this.NameOverride);
            hashCode = (hashCode * 397) ^ Hash(this.NumericMetaData);
            hashCode = (hashCode * 397) ^ Hash(this.RelationshipMetaData);
            hashCode = (hashCode * 397) ^ Hash(this.UnitsMetaData);
            hashCode = (hashCode * 397) ^ Hash(this.Required);
            hashCode = (hashCode * 397) ^ Hash(this.ConditionalLogic);
            hashCode = (hashCode * 397) ^ Hash(this.Icon);
            if (this.SelectableValues is not null)
                foreach (var value in this.SelectableValues)
                    hashCode = (hashCode * 397) ^ Hash(value);
            return hashCode;
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Output looks like "RecordTypeTraitMetaData { ..., Hidden = False, Label = True, ... }".
        var sb = new StringBuilder();
        sb.Append("RecordTypeTraitMetaData");
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');

        sb.Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The separator is written only when the base printed something.
        if (base.PrintMembers(builder))
            builder.Append(", ");

        builder.Append("DateMetaData = ");
        builder.Append(this.DateMetaData);
        builder.Append(", DecimalMetaData = ");
        builder.Append(this.DecimalMetaData);
        builder.Append(", DefaultValue = ");
        builder.Append(this.DefaultValue);
        builder.Append(", DescriptionOverride = ");
        // Strings go through Append(object), so a null override appends nothing instead of
        // throwing.
        builder.Append(this.DescriptionOverride);
        builder.Append(", ExportNameOverride = ");
        builder.Append(this.ExportNameOverride);
        builder.Append(", Hidden = ");
        builder.Append(this.Hidden.ToString());
        builder.Append(", Label = ");
        builder.Append(this.Label.ToString());
        builder.Append(", NameOverride = ");
        builder.Append(this.NameOverride);
        builder.Append(", NumericMetaData = ");
        builder.Append(this.NumericMetaData);
        builder.Append(", RelationshipMetaData = ");
        builder.Append(this.RelationshipMetaData);
        builder.Append(", UnitsMetaData = ");
        builder.Append(this.UnitsMetaData);
        builder.Append(", Required = ");
        builder.Append(this.Required.ToString());
        builder.Append(", ConditionalLogic = ");
        builder.Append(this.ConditionalLogic);
        builder.Append(", Frozen = ");
        // Frozen is still printed and copied even though it is marked obsolete.
        builder.Append(this.Frozen.ToString());
        builder.Append(", Icon = ");
        builder.Append(this.Icon.ToString());
        builder.Append(", SelectableValues = ");
        // An array prints as its type name, not as its elements.
        builder.Append(this.SelectableValues);
        return true;
    }

    /// <inheritdoc />
    protected RecordTypeTraitMetaData(RecordTypeTraitMetaData original) : base(original)
    {
        // Shallow copy made for `with`. Nested records and the SelectableValues array are shared
        // between the copies.
        this.DateMetaData = original.DateMetaData;
        this.DecimalMetaData = original.DecimalMetaData;
        this.DefaultValue = original.DefaultValue;
        this.DescriptionOverride = original.DescriptionOverride;
        this.ExportNameOverride = original.ExportNameOverride;
        this.Hidden = original.Hidden;
        this.Label = original.Label;
        this.NameOverride = original.NameOverride;
        this.NumericMetaData = original.NumericMetaData;
        this.RelationshipMetaData = original.RelationshipMetaData;
        this.UnitsMetaData = original.UnitsMetaData;
        this.Required = original.Required;
        this.ConditionalLogic = original.ConditionalLogic;
        this.Frozen = original.Frozen;
        this.Icon = original.Icon;
        this.SelectableValues = original.SelectableValues;
    }

    /// <summary>
    /// Enable hash function to handle null values.
    /// </summary>
    /// <typeparam name="T">The type of object being hashed</typeparam>
    /// <param name="obj">The object being hashed</param>
    /// <returns>The hash, 0 if the object is null</returns>
    internal static int Hash<T>(T obj)
    {
        // For a non-nullable value type T this test is always false. For Nullable<T> or a
        // reference it catches an unset value.
        if (obj is null)
            return 0;
        return obj.GetHashCode();
    }
}

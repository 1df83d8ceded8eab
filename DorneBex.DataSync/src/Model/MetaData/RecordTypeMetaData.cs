using System.Text;

using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData;

/// <summary>
/// Extended metadata for Table
/// </summary>
public record RecordTypeMetaData : MetaDataBase, ICustomMetaData
{
    /// <summary>
    /// Collection of RecordTypes identifiers that are hidden.
    /// </summary>
    public string[]? HiddenTypes { get; init; }

    /// <summary>
    /// <see langword="true"/> to enable subsection; otherwise, <see langword="false"/>.
    /// </summary>
    [JsonProperty("subsection")]
    public bool? IsSubsection { get; init; }

    /// <summary>
    /// <see langword="true"/> to identify as task; otherwise, <see langword="false"/>.
    /// </summary>
    [JsonProperty("task")]
    public bool? IsTask { get; init; }

    /// <summary>
    /// Layout identifier.
    /// </summary>
    public int? Layout { get; init; }

    /// <summary>
    /// Sort order or position.
    /// </summary>
    public int? SortOrder { get; init; }

    /// <summary>
    /// <see langword="true"/> to allow the user to override the style; otherwise, <see langword="false"/>.
    /// </summary>
    [JsonProperty("userStyle")]
    public bool? StyleOverrideable { get; init; }

    /// <summary>
    /// Workspace
    /// </summary>
    public WorkspaceType? Workspace { get; init; }

    /// <summary>
    /// Boolean whether to prevent creating records on a device
    /// </summary>
    [JsonProperty("disallowUserCreation", NullValueHandling = NullValueHandling.Ignore)]
    public bool? DisallowUserCreation { get; init; }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, object>? CustomMetaData { get; init; }
    
    /// <summary>
    /// The spatial reference identifier (SRID) code as an Integer.
    /// Example: 4326 for WGS84 - GPS Latitude and Longitude, or 3857 for Pseudo Mercator - Maps & Navigation.
    /// </summary>
    public int? Srid { get; set; }

    /// <summary>
    /// Creates an empty instance.
    /// </summary>
    public RecordTypeMetaData()
    {
    }

    /// <inheritdoc />
    public virtual bool Equals(RecordTypeMetaData? other)
    {
        // A null argument is never equal. Equals(object) and == generated for the record arrive
        // here.
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        // Scalars are compared before the array, so the element-by-element walk runs only when
        // everything else already matches.
        return this.IsCustomMetaDataEqual(other) && base.Equals(other) &&
               IsTask == other.IsTask && IsSubsection == other.IsSubsection &&
               Layout == other.Layout && SortOrder == other.SortOrder && Workspace == other.Workspace &&
               StyleOverrideable == other.StyleOverrideable &&
               DisallowUserCreation == other.DisallowUserCreation && Srid == other.Srid &&
               hiddenTypesMatch();


        // The local function captures other. The null checks inside repeat the guard above for the
        // compiler's flow analysis.
        bool hiddenTypesMatch()
        {
            // short circuit comparison
            if (HiddenTypes == other?.HiddenTypes)
                return true;
            // Both arrays must match in length, order and ordinal string content, so ["a","b"] and
            // ["b","a"] differ.
            if (HiddenTypes is not null &&
                other?.HiddenTypes is not null)
                return HiddenTypes.SequenceEqual(other.HiddenTypes);

            // Exactly one side is null here, so an empty array is not equal to a missing one.
            return false;
        }
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        unchecked
        {
            // Start from the inherited members' hash, then fold each field in with the prime 397
            // so that field order affects the result.
            var hashCode = base.GetHashCode();
            hashCode = (hashCode * 397) ^ IsTask.GetHashCode();
            hashCode = (hashCode * 397) ^ IsSubsection.GetHashCode();
            hashCode = (hashCode * 397) ^ Layout.GetHashCode();
            hashCode = (hashCode * 397) ^ SortOrder.GetHashCode();
            hashCode = (hashCode * 397) ^ Workspace.GetHashCode();
            hashCode = (hashCode * 397) ^ StyleOverrideable.GetHashCode();
            // A null array contributes nothing; each element is folded in order.
            if (HiddenTypes is not null)
                foreach (var hiddenType in HiddenTypes)
                    hashCode = (hashCode * 397) ^ (hiddenType?.GetHashCode() ?? 0);
            return hashCode;
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Output looks like "RecordTypeMetaData { ..., Layout = 2, SortOrder = , ... }". Unset
        // nullables print as empty text.
        var sb = new StringBuilder();
        sb.Append("RecordTypeMetaData");
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');

        sb.Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The comma is added only when the base printed members.
        if (base.PrintMembers(builder))
            builder.Append(", ");

        builder.Append("HiddenTypes = ");
        // Append(object) on an array writes its type name, "System.String[]", not its elements.
        builder.Append(this.HiddenTypes);
        builder.Append(", IsSubsection = ");
        builder.Append((IsSubsection).ToString());
        builder.Append(", IsTask = ");
        builder.Append((IsTask).ToString());
        builder.Append(", Layout = ");
        builder.Append((Layout).ToString());
        builder.Append(", SortOrder = ");
        builder.Append((SortOrder).ToString());
        builder.Append(", StyleOverrideable = ");
        builder.Append((StyleOverrideable).ToString());
        builder.Append(", Workspace = ");
        builder.Append((Workspace).ToString());
        builder.Append(", DisallowUserCreation = ");
        builder.Append((DisallowUserCreation).ToString());
        builder.Append(", CustomMetaData = ");
        builder.Append(CustomMetaData);
        builder.Append(", Srid = ");
        // A null Srid appends nothing, matching how the other nullables print.
        builder.Append(Srid);
        return true;
    }

    /// <inheritdoc />
    protected RecordTypeMetaData(RecordTypeMetaData original) : base(original)
    {
        // Shallow copy made for `with`. The HiddenTypes array and the dictionary are the same
        // instances in both copies, so an element changed through one is seen through the other.
        this.HiddenTypes = original.HiddenTypes;
        this.IsSubsection = original.IsSubsection;
        this.IsTask = original.IsTask;
        this.Layout = original.Layout;
        this.SortOrder = original.SortOrder;
        this.StyleOverrideable = original.StyleOverrideable;
        this.Workspace = original.Workspace;
        this.DisallowUserCreation = original.DisallowUserCreation;
        this.CustomMetaData = original.CustomMetaData;
        this.Srid = original.Srid;
    }
}

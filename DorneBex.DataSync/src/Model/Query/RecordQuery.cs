namespace DorneBex.DataSync.Model.Query;

/// <summary>
/// A search for records. Every set criterion narrows the result; unset ones are ignored.
/// </summary>
public record RecordQuery
{
    /// <summary>
    /// Only records whose trait data links to this record.
    /// </summary>
    public string? RecordId { get; init; }

    /// <summary>
    /// Only these records.
    /// </summary>
    public string[]? SelectedRecordIds { get; init; }

    /// <summary>
    /// Only records of these record types or of types below them.
    /// </summary>
    public string[]? RecordTypeFilters { get; init; }

    public TraitFilter[]? TraitFilters { get; init; }

    /// <summary>
    /// Only records owned by one of these users.
    /// </summary>
    public string[]? UserFilters { get; init; }

    /// <summary>
    /// Only records whose metadata contains every one of these texts.
    /// </summary>
    public string[]? MetaDataKeys { get; init; }

    /// <summary>
    /// Words to find in the record name, or in its name or trait data (see <see cref="RecordNameSearch"/>).
    /// </summary>
    public string? SearchString { get; init; }

    /// <summary>
    /// The words of <see cref="SearchString"/>, split at white space.
    /// </summary>
    public string[] SplitSearchStrings =>
        SearchString?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];

    /// <summary>
    /// Search the record name only.
    /// </summary>
    public bool RecordNameSearch { get; init; }

    public int? Limit { get; init; }

    public SortOption? SortOption { get; init; }

    public bool Descending { get; init; }

    public DateTimeOffset? StartDate { get; init; }

    public DateTimeOffset? EndDate { get; init; }

    /// <summary>
    /// When set, the start and end dates are moved by their distance from this date to the same
    /// distance from today.
    /// </summary>
    public DateTimeOffset? RelativeDate { get; init; }

    public bool? HasCustomStyle { get; init; }

    public bool? ExcludeSubsections { get; init; }

    /// <summary>
    /// Only completed (archived) records when true, only open ones when false.
    /// </summary>
    public bool? IsComplete { get; init; }

    public bool? IncludeCompletedTasks { get; init; }

    /// <summary>
    /// Only records of task record types.
    /// </summary>
    public bool? IsTask { get; init; }

    public string? SubsectionParentId { get; init; }

    /// <summary>
    /// Asks for a count or bounding box, and receives them.
    /// </summary>
    public QueryMetaData? QueryMetaData { get; init; }
}

/// <summary>
/// Selects record type traits by trait, record type and the index of a trait used more than once
/// on a record type.
/// </summary>
public record RecordTraitQuery
{
    public RecordTraitQuery(string? traitId = null, string? recordTypeId = null, int? index = null)
    {
        TraitId = traitId;
        RecordTypeId = recordTypeId;
        Index = index;
    }

    public string? TraitId { get; init; }

    public string? RecordTypeId { get; init; }

    public int? Index { get; init; }
}

/// <summary>
/// A search for trait data, by record, trait or trait data id.
/// </summary>
public record TraitDataQuery
{
    public string? RecordId { get; init; }

    public string? TraitId { get; init; }

    public string? TraitDataId { get; init; }

    /// <summary>
    /// Only trait data whose display text contains this text, ignoring case.
    /// </summary>
    public string? DisplayValueSearchText { get; init; }

    public int? Limit { get; init; }

    /// <summary>
    /// <see cref="BooleanColumnQuery.TrueOrNull"/> keeps only the first matching trait data of each record.
    /// </summary>
    public BooleanColumnQuery? IsFirst { get; init; }
}

/// <summary>
/// A search for template data.
/// </summary>
public record TemplateDataQuery
{
    public string? RecordTypeId { get; init; }

    public string? TraitId { get; init; }

    public long? Index { get; init; }

    public TemplateDataType? Type { get; init; }

    /// <summary>
    /// Only template data whose metadata contains this text.
    /// </summary>
    public string? MetaDataContains { get; init; }

    public string? ReservedName { get; init; }

    public int? Limit { get; init; }

    public SortOption? OrderBy { get; init; }
}

/// <summary>
/// The link traits to follow from a record to the record a filter tests, written as trait ids
/// joined by <see cref="Separator"/>.
/// </summary>
public record RelationalFilterPath(string? SourceRecordTypeId, string TraitPath)
{
    public const char Separator = '/';

    public static string[] GetTraitIdsFromPathString(string? traitPath)
        => traitPath?.Split(Separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
}

/// <summary>
/// A longitude/latitude extent.
/// </summary>
public record GeoBounds(double MinX, double MinY, double MaxX, double MaxY);

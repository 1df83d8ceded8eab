namespace DorneBex.DataSync.Model.Query;

/// <summary>
/// Represents a query of traits.
/// </summary>
/// <remarks>
/// This class will always eventually resolve to <see cref="TraitCollection"/> or <see cref="TraitDetail"/>.
/// </remarks>
public record TraitQuery
{
    /// <summary>
    /// Limit the query to a particular data type.
    /// </summary>
    public DataType? DataType { get; init; }

    /// <summary>
    /// Limit the query to a specific value type. If limiting to trait values, use <see cref="TraitValueTypes.TraitValueTypes.TraitValue"/>, otherwise,
    /// an appropriate trait-type-specific value type should be used.
    /// </summary>
    public int? ValueType { get; init; }

    /// <summary>
    /// Limit the query to traits with a metadata value containing the specified string.
    /// </summary>
    public string? MetaDataContains { get; init; }

    /// <summary>
    /// Filter to traits related to the record type with this Id. (Normally a form, but could be RecordList)
    /// </summary>
    /// <remarks>
    /// This is commonly used for traitdata lookup/related trait queries.
    /// </remarks>
    public string? RelatedRecordTypeId { get; init; }

    /// <summary>
    /// Query will return at most this number of results (might be zero or more).
    /// </summary>
    public int? Limit { get; init; }
}

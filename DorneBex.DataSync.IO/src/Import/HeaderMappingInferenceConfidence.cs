namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Describes the amount of certainty that was used to map a header.
/// </summary>
public enum HeaderMappingInferenceConfidence
{
    /// <summary>
    /// The mapping was not inferred.
    /// </summary>
    None,
    /// <summary>
    /// An approximate match was made based on the value type of the field.
    /// </summary>
    MatchesType,
    /// <summary>
    /// An approximate match was made based on the field description.
    /// </summary>
    ContainsAlias,
    /// <summary>
    /// An approximate match was made based on the field name.
    /// </summary>
    ContainsName,
    /// <summary>
    /// A match was made based on a common datetime naming convention.
    /// </summary>
    DateTime,
    /// <summary>
    /// A match was made based on a common geometry naming convention.
    /// </summary>
    PointGeometry,
    /// <summary>
    /// An exact match was made based on the field description.
    /// </summary>
    MatchesAlias,
    /// <summary>
    /// An exact match was made based on the field name.
    /// </summary>
    MatchesName,
    /// <summary>
    /// An exact match was made based on a common origin naming convention.
    /// </summary>
    IsOrigin
}

namespace DorneBex.DataSync.Model;

/// <summary>
/// Integer values are implicit. Adding a member anywhere but the end shifts the stored numbers of
/// the members after it.
/// </summary>
public enum TemplateDataType
{
    // for cases where this enum is irrelevant
    Unspecified,

    // special templates that contain project hierarchy information
    ProjectHierarchy,

    // stored selectable values
    SelectableValue,

    // cached sequence numbers
    SequenceNumber,

    // saved filter groups for quick filter
    SavedFilter,

    /// <summary>
    /// Saved report layouts. Matches the reserved setting key for report templates.
    /// </summary>
    ReportTemplate
}

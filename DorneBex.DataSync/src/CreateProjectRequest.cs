namespace DorneBex.DataSync;

/// <summary>
/// Record equality compares the positional members and also the settable properties below, so two
/// requests differing only in Location are unequal.
/// </summary>
public record CreateProjectRequest(string Id, string Name, string Color, int Icon, string Path, string? SubscriptionId = null)
{
    public string? MetaData { get; set; }
    public string? OldTenantId { get; set; }

    /// <summary>
    /// Whether the newly added project shall be a master template.
    /// </summary>
    public bool IsMasterTemplate { get; set; }

    /// <summary>
    /// Master template project used to create a consumer project.
    /// </summary>
    public string? MasterTemplateProjectId { get; set; }

    /// <summary>
    /// Consumer's Customer ID.
    /// </summary>
    public string? CustomerId { get; set; }

    /// <summary>
    /// The fixed location where it was created.
    /// </summary>
    public string? Location { get; set; }
}

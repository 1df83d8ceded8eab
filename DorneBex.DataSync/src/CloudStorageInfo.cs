/*
 * Represents a project as the cloud lists it, extending LocalStorageInfo with the user's role,
 * path and creation time. Matches compares it with a stored local record and, when they differ,
 * hands back a copy of that record carrying the cloud values.
 */
using System;

namespace DorneBex.DataSync;

public record CloudStorageInfo : LocalStorageInfo
{
    /// <summary>
    /// A cloud project as the portal lists it; the cloud folder path is the project's folder.
    /// </summary>
    public CloudStorageInfo(string ProjectId, string ProjectName, string SubscriptionId, Role Role, string Color, int? Icon, string Path,
        Uri ServiceUri, DateTimeOffset CreatedAt, string? MetaData = null, bool IsMasterTemplate = false, string? MasterTemplateProjectId = null,
        string? MasterTemplateName = null, string? Location = null)
        : base(ProjectName, SubscriptionId, ProjectId, false, string.Empty, string.Empty, Color, Icon, Path, ServiceUri, null, MetaData,
            IsMasterTemplate, MasterTemplateProjectId, MasterTemplateName, null, Location)
    {
        // The four cloud-only properties are init-only and are set once here from the constructor
        // arguments.
        this.ProjectName = ProjectName;
        this.Role = Role;
        this.Path = Path;
        this.CreatedAt = CreatedAt;
    }

    public string ProjectName { get; init; }
    public Role Role { get; init; }
    public string Path { get; init; }
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Compares only the listed shared fields and ignores Role, Path and CreatedAt. When all of
    /// them are equal, it returns true and the local record itself. Otherwise it returns false and
    /// a copy of the local record in which each compared field takes the cloud value and IsLocal is
    /// forced to false. Every field not named in the copy, such as ProjectId, is kept from the
    /// local side.
    /// </summary>
    public bool Matches(LocalStorageInfo localProject, out LocalStorageInfo mergedInfo)
    {
        if (localProject.Color == Color 
            && localProject.Name == Name 
            && localProject.SubscriptionId == SubscriptionId 
            && localProject.Icon == Icon 
            && localProject.IsLocal == IsLocal 
            && localProject.FolderPath == FolderPath 
            && localProject.ServiceUri == ServiceUri 
            && localProject.IsMasterTemplate == IsMasterTemplate
            && localProject.MasterTemplateProjectId == MasterTemplateProjectId
            && localProject.MasterTemplateName == MasterTemplateName
            && localProject.MetaData == MetaData
            && localProject.Location == Location)
        {
            mergedInfo = localProject;
            return true;
        }
        {
            mergedInfo = localProject with
            {
                Color = Color,
                Name = Name,
                SubscriptionId = SubscriptionId,
                Icon = Icon,
                FolderPath = FolderPath,
                ServiceUri = ServiceUri,
                IsLocal = false,
                IsMasterTemplate = IsMasterTemplate,
                MasterTemplateProjectId = MasterTemplateProjectId,
                MasterTemplateName = MasterTemplateName,
                MetaData = MetaData,
                Location = Location,
            };
        }

        return false;
    }
    /// <summary>
    /// Outputs values in the constructor's parameter order, so positional deconstruction lines up
    /// with construction: the first value is ProjectId and the ninth is CreatedAt.
    /// </summary>
    public void Deconstruct(out string ProjectId, out string ProjectName, out string SubscriptionId, out Role Role, out string Color, out int? Icon, out string Path, out Uri ServiceUri, out DateTimeOffset CreatedAt, out string MetaData, out bool IsMasterTemplate, out string MasterTemplateProjectId, out string MasterTemplateName, out string Location)
    {
        ProjectId = this.ProjectId;
        ProjectName = this.ProjectName;
        SubscriptionId = this.SubscriptionId;
        Role = this.Role;
        Color = this.Color;
        Icon = this.Icon;
        Path = this.Path;
        ServiceUri = this.ServiceUri;
        CreatedAt = this.CreatedAt;
        MetaData = this.MetaData;
        IsMasterTemplate = this.IsMasterTemplate;
        MasterTemplateProjectId = this.MasterTemplateProjectId;
        MasterTemplateName = this.MasterTemplateName;
        Location = this.Location;
    }
}

using DorneBex.DataSync.Model;
using Newtonsoft.Json;
using System;
using System.IO;

namespace DorneBex.DataSync;

/// <summary>
/// Describes the local storage that is available on the device and either in the cloud or not.
/// </summary>
/// <param name="FolderPath">The folder containing the sqlite database</param>
/// <param name="MetaData">json string</param>
/// <param name="Filepath">path to the sqlite db</param>
/// <param name="Mode">SQlite connection open mode</param>
/// <param name="Name">Name of the project or file</param>
/// <param name="ProjectId">Id of the project</param>
/// <param name="Srid">Projection number for the geopackage</param>
/// <param name="IsLocal">If true the geopackage file is an acceptable format for this version.</param>
/// <param name="Color">Display Color</param>
/// <param name="Icon">Display icon</param>
/// <param name="ServiceUri">If this item is stored in the cloud, the service uri that hosts the project.</param>
/// <param name="SubscriptionId">If this project is in the cloud, the subscripton for the project</param>
/// <param name="UserId">When connected to the cloud this is the user id</param>
/// <param name="IsMasterTemplate">True if the project is a master template.</param>
/// <param name="MasterTemplateProjectId">Project Id of the Master Template</param>
/// <param name="MasterTemplateName">Project name of the Master Template</param>
/// <param name="Location">Name of the location for this project this project filter by this location when requesting a list of projects from the portal</param>
public record LocalStorageInfo(string Name, string SubscriptionId, string ProjectId, bool IsLocal, string Filepath,
    string UserId, string Color, int? Icon, string FolderPath, Uri? ServiceUri = null, string? Mode = null, string? MetaData = null, bool IsMasterTemplate = false,
    string? MasterTemplateProjectId = null, string? MasterTemplateName = null, int? Srid = default, string? Location = null)
{
    /// <summary>
    /// Used as the location for anything locally generated without a service Id
    /// </summary>
    public static Uri LocalUri => new("http://localhost");

    /// <summary>
    /// Used as the subscription id until a subscription has been assigned to the project
    /// </summary>
    public static string UnlicensedSubscriptionId => "unlicensed";

    /// <summary>
    /// The folder containing the database file
    /// </summary>
    public string FolderPath { get; init; } = FolderPath;

    /// <summary>
    /// json string of project metadata projections, delimiter, etc...
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? MetaData { get; init; } = MetaData;

    /// <summary>
    /// The connection open mode for a readonly database
    /// </summary>
    public const string SQLiteReadonlyMode = "ro";

    /// <summary>
    /// Path to the sqlite database file.
    /// </summary>
    public string Filepath { get; init; } = Filepath;

    /// <summary>
    /// True if mode='ro'
    /// </summary>
    [JsonIgnore]
    public bool IsReadonly => Mode == SQLiteReadonlyMode;

    /// <summary>
    /// The SQLite Connection Open Mode
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? Mode { get; init; } = Mode;

    /// <summary>
    /// Name of the project or file
    /// </summary>
    public string Name { get; init; } = Name;

    /// <summary>
    /// Project Identity is a create global guid
    /// </summary>
    public string ProjectId { get; init; } = ProjectId;

    /// <summary>
    /// The projection number from geopackage
    /// </summary>
    public int? Srid { get; init; } = Srid;

    /// <summary>
    /// Tests if this is a file with a version not yet supported by this software.
    /// </summary>
    public bool IsLocal { get; init; } = IsLocal;

    /// <summary>
    /// The display color for this packge.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? Color { get; init; } = Color;

    /// <summary>
    /// Identifies the local icon that should be displayed for this project.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? Icon { get; init; } = Icon;

    /// <summary>
    /// The location of the project if it is stored in the cloud.
    /// </summary>
    public Uri ServiceUri { get; init; } = ServiceUri ?? LocalUri;

    /// <summary>
    /// The subscription this project is assigned to if its stored in the cloud.
    /// </summary>
    public string SubscriptionId { get; init; } = SubscriptionId;

    /// <summary>
    /// The user's id, will match the user's email if using an Azure B2C account, otherwise its the user id for the account.
    /// </summary>
    public string UserId { get; init; } = UserId;

    /// <summary>
    /// True if the project has been marked as a Master Template.
    /// </summary>
    public bool IsMasterTemplate { get; init; } = IsMasterTemplate;

    /// <summary>
    /// Project Id of the master template if one is assigned.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? MasterTemplateProjectId { get; init; } = MasterTemplateProjectId;

    /// <summary>
    /// Name of the master template if one is assigned.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? MasterTemplateName { get; init; } = MasterTemplateName;

    /// <summary>
    /// Name of the location of the project if it is assigned to a location, this allows the portal to filter projects by location.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? Location { get; init; } = Location;

    /// <summary>
    /// Raw storage type kept as a nullable int so it serializes plainly and is left out when null.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? Type { get; init; }

    /// <summary>
    /// When Type is unset this reads as -1 cast to StorageType; setting it writes the int into
    /// Type.
    /// </summary>
    [JsonIgnore]
    public StorageType StorageType
    {
        get => (StorageType)(Type ?? -1);
        init => Type = (int)value;
    }

    /// <summary>
    /// Gets the local uri's
    /// </summary>
    /// <param name="filepath">the database file</param>
    /// <param name="projectId">the project id</param>
    /// <returns></returns>
    public static (LocalStorageInfo info, IProjectUser user) GetLocalReadonlyInfo(string filepath, string projectId)
    {
        // Read-only local projects always belong to the local user, which is also returned so
        // callers need not look it up again.
        var localUser = ProjectUser.LocalUser;

        // The name is the file name, the subscription is "unlicensed", the color is empty, the
        // icon is 0 and the service uri is localhost. FolderPath is passed as null despite being
        // non-nullable, so callers must not rely on it here. Mode "ro" makes IsReadonly true.
        return (new(Path.GetFileName(filepath), UnlicensedSubscriptionId, projectId, IsLocal: true, filepath, localUser.Id, "", 0, null!, LocalUri,
            SQLiteReadonlyMode), localUser);
    }

    /// <summary>
    /// Reads the creation time of the database file; FileInfo does not throw for a missing file and
    /// gives a placeholder time instead. A null Icon becomes 0. Id, Name and SubscriptionId are set
    /// again in the initializer after being passed to the constructor.
    /// </summary>
    public CloudProjectDetails ToCloudProjectInfo()
    {
        return new CloudProjectDetails(ProjectId, Name, SubscriptionId, Icon ?? 0, Color,
            FolderPath, new FileInfo(Filepath).CreationTime, null, IsMasterTemplate,
            MasterTemplateProjectId, null, Location)
        {
            Id = ProjectId,
            Name = Name,
            SubscriptionId = SubscriptionId
        };
    }
}

namespace DorneBex.DataSync;

/// <summary>
/// URL path fragments for every Data Sync backend endpoint.
/// </summary>
public static class BackendEndpoints
{
    public const string UserAccountCheck = "UserAccountCheck";
    public const string VersionCheck = "Version";
    public const string AttachmentMigrationCheck = "AttachmentMigrations";
    public const string ProjectSubscription = "ProjectSubscription";

    /// <summary>
    /// Path fragments are relative to the backend base address and must not start with a slash.
    /// </summary>
    public const string PendingPull = "tables/pending";

    public static class GeodatabaseConversions
    {
        public const string Base = "GeodatabaseConversions";
        public const string Request = Base + "/request";

        /// <summary>
        /// The conversion id is inserted as given, without URL escaping.
        /// </summary>
        public static string Uploaded(string conversionId) =>
            $"{Base}/{conversionId}/uploaded";
    }

    public static class Attachments
    {
        /// <summary>
        /// Vends a read token for a single attachment.
        /// </summary>
        public const string GetReadToken = nameof(Attachments) + "/read-token";

        /// <summary>
        /// Vends write tokens for an upload batch.
        /// </summary>
        public const string GetWriteToken = nameof(Attachments) + "/write-token";

        /// <summary>
        /// Names built with nameof follow the class name, so renaming a nested class changes the
        /// server path.
        /// </summary>
        public const string Delete = nameof(Attachments) + "/Delete";
    }

    public static class Folders
    {
        public const string Move = nameof(Folders) + "/Move";
        public const string Rename = nameof(Folders) + "/Rename";
        public const string Delete = nameof(Folders) + "/Delete";
    }

    /// <summary>
    /// Master-template cascade delete and its preview.
    /// </summary>
    public static class MasterTemplate
    {
        public const string DeletePreview = nameof(MasterTemplate) + "/DeletePreview";
        public const string DeleteCascade = nameof(MasterTemplate) + "/DeleteCascade";
    }

    public static class ProjectReferenceFile
    {
        /// <summary>
        /// Vends a read token for a single reference file.
        /// </summary>
        public const string GetReadToken = nameof(ProjectReferenceFile) + "/read-token";

        /// <summary>
        /// Vends write tokens for an upload batch.
        /// </summary>
        public const string GetWriteToken = nameof(ProjectReferenceFile) + "/write-token";

        public const string Delete = nameof(ProjectReferenceFile) + "/Delete";
    }

    public static class ProjectUser
    {
        public const string Add = nameof(ProjectUser) + "/Add";
        public const string EditRole = nameof(ProjectUser) + "/EditRole";
        public const string Delete = nameof(ProjectUser) + "/Delete";
    }

    public static class Projects
    {
        public const string Get = nameof(Projects);
        public const string Add = nameof(Projects) + "/Add";
        /// <summary>
        /// Unlike Get and Add, these paths use the singular "Project" prefix, so they cannot be
        /// built with nameof.
        /// </summary>
        public const string Edit = "Project" + "/Edit";
        public const string Delete = "Project" + "/Delete";
        public const string Users = "Project" + "/Users";
    }
}

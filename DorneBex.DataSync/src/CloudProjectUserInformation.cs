namespace DorneBex.DataSync;

/// <summary>
/// Information about the user of the project
/// </summary>
public record CloudProjectUserInformation(CloudProjectDetails ProjectDetails, Role Role, bool IsMigratingAttachments);

namespace DorneBex.DataSync;

/// <summary>
/// Request to edit a user's role for a cloud project
/// </summary>
public record EditProjectUserRoleRequest(string ProjectId, string ProjectUserId, Role Role);

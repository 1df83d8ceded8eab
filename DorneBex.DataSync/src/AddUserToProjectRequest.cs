namespace DorneBex.DataSync;

/// <summary>
/// Request to add a user to a cloud project
/// </summary>
/// <param name="ProjectId">ProjectId of the project to edit.</param>
/// <param name="Email">Email of user to add.</param>
/// <param name="Role">Role of user to add.</param>
public record AddUserToProjectRequest(string ProjectId, string Email, Role Role);

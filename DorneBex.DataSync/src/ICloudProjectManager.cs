using DorneBex.DataSync.Model;

namespace DorneBex.DataSync;

/// <summary>
/// Manages cloud project.
/// </summary>
public interface ICloudProjectManager
{
    /// <summary>
    /// Adds a user to the given project, assigning them as the given role.
    /// </summary>
    /// <param name="projectId">The cloud ID of the project to which to add the user.</param>
    /// <param name="email">The email of the user to add.</param>
    /// <param name="role">The role of the user being added to the project.</param>
    /// <returns>A task that completes when this operation is finished.</returns>
    Task AddUserToProject(string projectId, string email, string role);

    /// <summary>
    /// Changes the subscription linked to the given project.
    /// </summary>
    /// <param name="projectId">The cloud ID for the project to change.</param>
    /// <param name="subscriptionId">The cloud ID for the new subscription to apply to this project.</param>
    /// <returns>A task that completes when the project subscription is moved.</returns>
    Task ChangeProjectSubscription(string projectId, string subscriptionId);

    /// <summary>
    /// Determines if a user with a given email address has an account in the cloud.
    /// The cloud does not grant access to check whether a given account has manage permissions for a given project.
    /// </summary>
    /// <param name="userEmail">The email of the user to check for cloud access.</param>
    /// <returns>True if a cloud user with the given email address exists; otherwise false.</returns>
    Task<bool> CheckIfUserHasACloudAccount(string userEmail);

    /// <summary>
    /// Checks the project attachment migration status with the cloud system.
    /// </summary>
    /// <param name="projectId">The cloud ID for the project to check.</param>
    /// <returns>A task.</returns>
    Task<AttachmentMigrationEntity?> CheckMigrationStatus(string projectId);

    /// <summary>
    /// Creates a new cloud project.
    /// </summary>
    /// <param name="createProjectRequest">The <see cref="CreateProjectRequest"/> for creating a new project.</param>
    /// <returns>A task that completes when this operation is finished.</returns>
    Task CreateProject(CreateProjectRequest createProjectRequest);

    /// <summary>
    /// Gets a specific project from the cloud.
    /// </summary>
    /// <param name="projectId">The cloud ID of the project to retrieve.</param>
    /// <returns>A task with a list of project infos.</returns>
    Task<CloudProjectSummary> GetProject(string projectId);

    /// <summary>
    /// Gets a list of projects visible to the current user in the cloud.
    /// </summary>
    /// <returns>A task with a list of project infos.</returns>
    Task<IReadOnlyList<CloudStorageInfo>> GetProjects();

    /// <summary>
    /// Edits the properties of a given project. Note that only the properties specified are modified.
    /// All other properties are unchanged.
    /// </summary>
    /// <param name="editRequest">The <see cref="EditProjectRequest"/> details of the edit.</param>
    /// <returns>A task that completes when this operation is finished.</returns>
    Task EditProjectDetails(EditProjectRequest editRequest);

    /// <summary>
    /// Permanently deletes a given project from the cloud.
    /// </summary>
    /// <param name="projectId">The cloud ID of the project to delete.</param>
    /// <returns>A task that completes when this operation is finished.</returns>
    Task DeleteProject(string projectId);

    /// <summary>
    /// Sets the new role for a given user on a project.
    /// </summary>
    /// <param name="editProjectUserRoleRequest">The <see cref="EditProjectUserRoleRequest"/> details which identify the user and new role.</param>
    /// <returns>A task that completes when this operation is finished.</returns>
    Task EditUserRole(EditProjectUserRoleRequest editProjectUserRoleRequest);

    /// <summary>
    /// Revokes a user from the given project entirely.
    /// </summary>
    /// <param name="projectId">The cloud ID of the project from which to revoke the user.</param>
    /// <param name="projectUserId">The cloud ID for the project user record to revoke.</param>
    /// <returns>A task that completes when this operation is finished.</returns>
    Task RevokeUserFromProject(string projectId, string projectUserId);

    /// <summary>
    /// Gets all the project users on a given project, active or not.
    /// </summary>
    /// <param name="projectId">The cloud ID of the project to query.</param>
    /// <returns>All users of a given project.</returns>
    Task<ICollection<CloudProjectUser>> GetProjectUsers(string projectId);

    /// <summary>
    /// Preview deleting a record type, field (trait), or field option from a project
    /// template on a cloud project.
    /// </summary>
    /// <remarks>
    /// Does not modify the template. The cloud server returns the number of records and
    /// field values that would be removed when the same request is executed with
    /// <see cref="CascadeDeleteTemplateItem"/>.
    /// </remarks>
    /// <param name="request">Identifies the project and target item to preview.</param>
    /// <returns>Estimated impact counts for the requested template deletion.</returns>
    Task<TemplateDeleteImpact> PreviewTemplateItemDelete(TemplateDeleteRequest request);

    /// <summary>
    /// Delete a record type, field (trait), or field option from a project template
    /// on a cloud project, along with any associated field values and field option values.
    /// </summary>
    /// <remarks>
    /// Deleting a record type also deletes the entire tree of records of that type
    /// ("or their children"). Take care to only perform this on synced cloud projects
    /// when field technicians are not actively working.
    /// </remarks>
    /// <param name="request">Identifies the project and target item to cascade-delete.</param>
    /// <returns>The impact of the committed delete, including linked tables cascaded by the template sync engine.</returns>
    Task<TemplateDeleteImpact> CascadeDeleteTemplateItem(TemplateDeleteRequest request);
}

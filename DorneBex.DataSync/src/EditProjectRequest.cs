using System.Runtime.CompilerServices;

namespace DorneBex.DataSync;

/// <summary>
/// Request to edit a cloud project
/// </summary>
/// <param name="ProjectId">ProjectId of the project to edit.</param>
/// <param name="UpdatedInfo">Details to update.</param>
/// <param name="EditType">Whether to update details or archive.</param>
public record EditProjectRequest(string ProjectId, CloudProjectDetails UpdatedInfo, CloudProjectDetailsEditType EditType = CloudProjectDetailsEditType.Update);

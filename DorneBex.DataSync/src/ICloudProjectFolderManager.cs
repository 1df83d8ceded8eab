namespace DorneBex.DataSync;

/// <summary>
/// Manages the folders that cloud projects are organized in.
/// </summary>
public interface ICloudProjectFolderManager
{
    /// <summary>
    /// The listed cloud project ids are the projects affected by the folder change.
    /// </summary>
    Task DeleteFolder(string folderPath, List<string> cloudProjectIds);

    /// <summary>
    /// isRename tells a renamed folder apart from one moved to a new path.
    /// </summary>
    Task UpdateFolder(string oldPath, string updatedPath, List<string> cloudProjectIds, bool isRename);
}

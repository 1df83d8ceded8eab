/*
 * Extension helpers for storage records and map project identifiers. They turn a local storage
 * record into a map project identifier, resolve the user's role and permissions for a project,
 * leave a cloud project and delete a map project from disk. Permission checks build on role
 * resolution. Deletion only acts on paths under the current or previous-version maps or user maps
 * directories.
 */
using ELBELIA.Alta;
using static ELBELIA.Alta.MirusPaths;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core.IO;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync;

// Named apart from DorneBex.DataSync's own DataStorageExtensions, which holds the storage-level helpers.
public static class StorageInfoExtensions {
    public static MapProjectIdentifier ToMapProjectIdentifier(this LocalStorageInfo localStorageInfo) {
        return new MapProjectIdentifier(localStorageInfo.Name, localStorageInfo.ProjectId);
    }

    /// <summary>
    /// A CloudStorageInfo carries its own role. Any other record takes the role of the first cached
    /// cloud project with the same ProjectId, and gives null when none matches.
    /// </summary>
    public static Role? GetUserRole(this LocalStorageInfo storageInfo, IProjectRegistry projectRegistry) {
        ArgumentNullException.ThrowIfNull(storageInfo);
        ArgumentNullException.ThrowIfNull(projectRegistry);
        Role? role;
        if (storageInfo is CloudStorageInfo cloudStorage) {
            role = cloudStorage.Role;
        } else {
            var cachedProject = projectRegistry.CachedCloudProjects.FirstOrDefault(p => p.ProjectId == storageInfo.ProjectId);
            role = cachedProject?.Role;
        }
        return role;
    }
    
    public static bool UserHasPermission(this LocalStorageInfo storageInfo, Permissions permissions, IProjectRegistry projectRegistry) {
        // A null role, meaning no cloud record and no cached match, grants no permission at all.
        var role = storageInfo.GetUserRole(projectRegistry);
        if (role == null) {
            return false;
        }
        return role.Value.HasPermission(permissions);
    }

    public static async Task LeaveCloudProject(this CloudStorageInfo storageInfo, IAccountManager accountManager, ICloudProjectManager cloudProjectManager, ILogger logger) {
            // A missing account id throws before any remote call. A failure while revoking is
            // instead logged and shown as an error toast, so callers never see that exception.
            if (string.IsNullOrEmpty(accountManager.ActiveAccount?.UserAccountId)) {
                throw new InvalidOperationException("The active user account id was not available. Refusing to leave cloud project.");
            }

            try {
                await cloudProjectManager.RevokeUserFromProject(storageInfo.ProjectId, accountManager.ActiveAccount.UserAccountId);
                await ToastNotification.ShowSuccess($"Left project '{storageInfo.Name}'");
            } catch (Exception ex) {
                logger.LogError(ex, "Failed to leave project");
                await ToastNotification.ShowError("Failed to leave project");
            }
        }
    
    /// <summary>
    /// The work is synchronous and the returned task is always already complete. A null path
    /// deletes nothing.
    /// </summary>
    public static Task SafeDeleteProject(this MapProjectIdentifier mapProjectIdentifier, FilePath? filePath, IMirusPathsProvider pathsProvider) {
        // Check parent `maps` directory, make sure the maps lies inside. Delete the project directory if it does.
        if (filePath == null) {
            return Task.CompletedTask;
        }
        if (
            !filePath.HasParent(pathsProvider.Current.GetSpecialPath(SpecialPath.UserMaps))
            && !filePath.HasParent(pathsProvider.PreviousVersion.GetSpecialPath(SpecialPath.UserMaps))
            && !filePath.HasParent(pathsProvider.Current.GetSpecialPath(SpecialPath.Maps))
            && !filePath.HasParent(pathsProvider.PreviousVersion.GetSpecialPath(SpecialPath.Maps))
        ) {
            throw new InvalidOperationException("The map file appears to be outside of the expected maps directory. Refusing to delete the file");
        }

        // If the parent directory does not exist, nothing is deleted. Otherwise a map at
        // maps/ProjectA/map deletes all of maps/ProjectA, while a map directly at maps/map deletes
        // only that file.
        if (filePath.Parent?.Exists == true) {
            // A file lying directly in a maps directory has no project directory of its own, so only the file is deleted.
            if (IsMapsDirectory(filePath.Parent, pathsProvider)) {
                filePath.Delete();
            } else {
                filePath.Parent.DeleteRecursive();
            }
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Matches the same four roots as the containment check, comparing with
    /// DirectoryPath.IsSamePath rather than the HasParent test used there.
    /// </summary>
    private static bool IsMapsDirectory(DirectoryPath directory, IMirusPathsProvider pathsProvider) {
        return DirectoryPath.IsSamePath(directory, pathsProvider.Current.GetSpecialPath(SpecialPath.UserMaps))
            || DirectoryPath.IsSamePath(directory, pathsProvider.PreviousVersion.GetSpecialPath(SpecialPath.UserMaps))
            || DirectoryPath.IsSamePath(directory, pathsProvider.Current.GetSpecialPath(SpecialPath.Maps))
            || DirectoryPath.IsSamePath(directory, pathsProvider.PreviousVersion.GetSpecialPath(SpecialPath.Maps));
    }
}

namespace DorneBex.DataSync;

public static class FolderPathUtilities
{
    public static bool IsPathValid(string? path)
    {
        // Null, empty and "/" all count as the root folder, so they are valid.
        if (string.IsNullOrEmpty(path) || path == "/")
        {
            return true;
        }

        // Must start and end with a slash
        if (path[0] != '/' || path[path.Length - 1] != '/')
        {
            return false;
        }

        // Must not have consecutive slashes
        if (path.Contains("//"))
        {
            return false;
        }

        //Must be of the form /name/name/name, where name must be comprised of something other than white spaces
        var components = path.TrimStart('/').TrimEnd('/').Split('/');

        return !components.Any(string.IsNullOrWhiteSpace);
    }

    public static string GetUpdatedProjectPath(string projectPath, string previousFolderPath, string newFolderPath, bool isRename)
    {
        // Rename keeps what follows the old folder: "/a/b/p/" with "/a/b/" renamed to "/a/c/"
        // gives "/a/c/p/". A move keeps the folder's own name: moving it to "/x/" gives "/x/b/p/".
        var pathCutoff = isRename ? previousFolderPath.Length : previousFolderPath.TrimEnd('/').LastIndexOf('/') + 1;

        return newFolderPath + projectPath[pathCutoff..];
    }

    public static string GetSanitizedPath(this string? path)
    {
        return string.IsNullOrWhiteSpace(path) || !IsPathValid(path) ? "/" : path;
    }

    public static string ValidateFolderName(string folderName)
    {
        return folderName.Contains('/') ? "Folder names cannot contain the '/' character." :
            folderName.Trim() != folderName ? "Folder names shouldn't have leading or trailing white spaces" : "";
    }
}

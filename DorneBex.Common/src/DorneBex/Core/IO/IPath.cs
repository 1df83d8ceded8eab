namespace DorneBex.Core.IO
{
    /// <summary>
    /// Path operations behind <see cref="FileSystem.Path"/>; <see cref="PathEx"/> is the real file system.
    /// </summary>
    public interface IPath
    {
        string Combine(params string[] paths);
        string GetFullPath(string path);
    }
}

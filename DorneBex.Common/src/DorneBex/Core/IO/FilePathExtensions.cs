using System.IO;

namespace DorneBex.Core.IO;

/// <summary>
/// Extension methods over FilePath and DirectoryPath; the System.IO calls take the paths as passed,
/// so FilePath must convert to string implicitly.
/// </summary>
public static class FilePathExtensions
{
    /// <summary>
    /// Changes the extension of a file
    /// </summary>
    /// <param name="filePath">That file path</param>
    /// <param name="extension">The new extension</param>
    /// <returns></returns>
    public static FilePath ChangeExtension(this FilePath filePath, string extension)
    {
        return new FilePath(Path.ChangeExtension(filePath, extension));
    }

    /// <summary>
    /// Copies a file to a destination
    /// </summary>
    /// <param name="filePath">That file</param>
    /// <param name="directory">The directory to copy the file to</param>
    /// <param name="overwrite">If true, overwrite the file if it already exists</param>
    /// <param name="filename">The filename, if different than the current file path</param>
    /// <returns>The destination file path</returns>
    public static FilePath CopyTo(this FilePath filePath, DirectoryPath directory, bool overwrite = false, string? filename = null)
    {
        // A null or whitespace filename falls back to the source name, so the copy keeps the
        // original file name.
        var destination = GetDestination(filePath, directory, filename);
        // With overwrite false, File.Copy throws IOException when the destination already exists.
        File.Copy(filePath, destination, overwrite);
        return destination;
    }

    /// <summary>
    /// Copies a file to a destination, asynchronously
    /// </summary>
    /// <param name="filePath">That file</param>
    /// <param name="directory">The directory to copy the file to</param>
    /// <param name="overwrite">If true, overwrite the file if it already exists</param>
    /// <param name="filename">The filename, if different than the current file path</param>
    /// <returns>The destination file path</returns>
    public static Task<FilePath> CopyToAsync(this FilePath filePath, DirectoryPath directory, bool overwrite = false, string? filename = null)
    {
        // Same fallback as GetDestination: a blank filename keeps the source file name.
        var name = string.IsNullOrWhiteSpace(filename) ? filePath.Name : filename;
        var destination = directory.CombineWithFilePath(name);
        return CopyToAsync(filePath, destination, overwrite);
    }

    /// <summary>
    /// Copies a stream to a destination, asynchronously
    /// </summary>
    /// <param name="stream">The source</param>
    /// <param name="destination">The new file</param>
    /// <param name="overwrite">If true, overwrite the file if it already exists</param>
    /// <returns>The destination file path</returns>
    public static async Task<FilePath> CopyToAsync(this Stream stream, FilePath destination, bool overwrite = false)
    {
        // This check and the open below are separate steps, so a file created between them is
        // still truncated by FileMode.Create.
        if (!overwrite && destination.Exists)
        {
            throw new IOException("The destination file already exists");
        }
        // FileMode.Create truncates an existing file; FileShare.None keeps other readers and
        // writers out until the copy ends.
        using var outputStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        // The source stream is read from its current position and is not disposed here; the caller
        // keeps ownership of it.
        await stream.CopyToAsync(outputStream).ConfigureAwait(false);
        return destination;
    }

    /// <summary>
    /// Copies a file to a destination, asynchronously
    /// </summary>
    /// <param name="source">That file</param>
    /// <param name="destination">The new file</param>
    /// <param name="overwrite">If true, overwrite the file if it already exists</param>
    /// <returns>The destination file path</returns>
    public static async Task<FilePath> CopyToAsync(this FilePath source, FilePath destination, bool overwrite = false)
    {
        // Existence is checked before the source is opened, so a missing source is reported only
        // after this check passes.
        if (!overwrite && destination.Exists)
        {
            throw new IOException("The destination file already exists");
        }
        // source and destination FileStreams
        using var inputStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);

        // Get reference to the destination file
        using var outputStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);

        // ConfigureAwait(false) lets the copy resume without the caller's synchronization context,
        // so UI callers waiting on it do not deadlock.
        await inputStream.CopyToAsync(outputStream).ConfigureAwait(false);

        return destination;
    }

    /// <summary>
    /// Checks if the path has the specified extension
    /// </summary>
    /// <param name="filePath">That file</param>
    /// <param name="extension">The extension</param>
    /// <returns></returns>
    public static bool HasExtension(this FilePath filePath, string extension)
    {
        // Extension methods can be called on a null receiver, so this check is not redundant.
        if (filePath == null)
        {
            throw new ArgumentNullException(nameof(filePath));
        }

        if (string.IsNullOrWhiteSpace(extension))
        {
            throw new ArgumentException($"Value cannot be null or whitespace.", nameof(extension));
        }

        // Dots are stripped on both sides, so "csv", ".csv" and ".CSV" all match "report.csv".
        return filePath.Extension.TrimStart('.').Equals(extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves a file to a destination
    /// </summary>
    /// <param name="filePath">That file</param>
    /// <param name="directory">The directory to move the file to</param>
    /// <param name="filename">The filename, if different than the current file path</param>
    /// <returns>The destination file path</returns>
    public static FilePath MoveTo(this FilePath filePath, DirectoryPath directory, string? filename = null)
    {
        return MoveTo(filePath, GetDestination(filePath, directory, filename));
    }

    /// <summary>
    /// Moves a file to a destination
    /// </summary>
    /// <param name="filePath">That file</param>
    /// <param name="destination">The destination</param>
    /// <returns>The destination file path</returns>
    public static FilePath MoveTo(this FilePath filePath, FilePath destination)
    {
        // File.Move throws when the destination exists; there is no overwrite option on this path.
        File.Move(filePath, destination);
        return destination;
    }

    /// <summary>
    /// Moves the specified file to the specified directory and, optionally, renames it. Asynchronously.
    /// </summary>
    /// <param name="filePath">The source file path.</param>
    /// <param name="directory">The destination directory path.</param>
    /// <param name="filename">The new name of the file (optional). If null or empty, the original name is used.</param>
    /// <returns>A task that represents the asynchronous operation, with the new file path as its result.</returns>
    public static Task<FilePath> MoveToAsync(this FilePath filePath, DirectoryPath directory, string? filename = null)
    {
        // File.Move has no async form, so the synchronous move runs on the thread pool.
        return Task.Run(() => filePath.MoveTo(directory, filename));
    }

    /// <summary>
    /// Moves the specified file to another location.
    /// </summary>
    /// <param name="filePath">The source file path.</param>
    /// <param name="destination">The destination file path.</param>
    /// <returns>Returns a task that represents the asynchronous operation, with the new file path as its result.</returns>
    public static Task<FilePath> MoveToAsync(this FilePath filePath, FilePath destination)
    {
        return Task.Run(() => filePath.MoveTo(destination));
    }

    /// <summary>
    /// Try to delete the passed filepath
    /// </summary>
    /// <param name="filePath">Filepath which will be deleted</param>
    /// <returns></returns>
    public static bool TryDelete(this FilePath filePath)
    {
        var deleted = true;
        try
        {
            // A missing file counts as deleted and returns true.
            if (!filePath.Exists) return deleted;
            filePath.Delete();
        }
        catch
        {
            // Any failure is swallowed and reported only through the false result.
            deleted = false;
        }

        return deleted;
    }

    /// <summary>
    /// Gets a new instance of a file path with a different extension.
    /// </summary>
    /// <param name="filePath">That file path</param>
    /// <param name="extension">The new extension</param>
    /// <returns>A new file path</returns>
    public static FilePath WithExtension(this FilePath filePath, string extension)
    {
        // Accepts "txt" or ".txt"; either gives "name.txt".
        extension = '.' + extension.TrimStart('.');
        return filePath.Parent.CombineWithFilePath(filePath.NameWithoutExtension + extension);
    }

    /// <summary>
    /// Gets a new instance of a file path with a different file name, but same extension
    /// </summary>
    /// <param name="filePath">That file path</param>
    /// <param name="name">THe new file name</param>
    /// <returns>A new file path</returns>
    public static FilePath WithName(this FilePath filePath, string name)
    {
        // The old extension is kept: "a/data.csv" with "b" gives "a/b.csv". A file with no
        // extension gives "a/b" with no trailing dot.
        return filePath.Parent.CombineWithFilePath(string.IsNullOrEmpty(filePath.Extension.TrimStart('.')) ? name : name + '.' + filePath.Extension.TrimStart('.'));
    }

    /// <summary>
    /// Gets a new instance of a file path with a different parent
    /// </summary>
    /// <param name="filePath">That file path</param>
    /// <param name="directory">The new parent</param>
    /// <returns>A new file path</returns>
    public static FilePath WithParent(this FilePath filePath, DirectoryPath directory)
    {
        return directory.CombineWithFilePath(filePath.Name);
    }

    /// <summary>
    /// Shared by CopyTo and MoveTo so both treat a blank filename the same way.
    /// </summary>
    private static FilePath GetDestination(FilePath filePath, DirectoryPath directory, string? filename = null)
    {
        var name = string.IsNullOrWhiteSpace(filename) ? filePath.Name : filename;
        return directory.CombineWithFilePath(name);
    }

    public static bool HasParent(this FilePath filePath, DirectoryPath parent)
    {
        // Walks every ancestor, so a grandparent counts as a parent; the walk ends when Parent
        // returns null at the root.
        for (var current = filePath.Parent; current != null; current = current.Parent)
        {
            // The comparison ignores case whatever the platform, so on case-sensitive file systems
            // differently cased folders still match.
            if (DirectoryPath.IsSamePath(current, parent, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

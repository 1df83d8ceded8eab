namespace DorneBex.Core.IO;

/// <summary>
/// Represents a temporary directory that is automatically created when accessed and can be cleaned up (deleted from disk) when disposed.
/// </summary>
public sealed class TempDirectory : IDisposable
{
    /// <summary>
    /// Lazy so that the folder is created on disk only when Directory is first read.
    /// </summary>
    private readonly Lazy<DirectoryPath> _directory;

    private TempDirectory(string directory)
    {
        _directory = new Lazy<DirectoryPath>(() =>
        {
            var result = new DirectoryPath(directory);
            // The folder is created here on first access, not when Create is called.
            result.Touch();
            return result;
        });
    }

    /// <summary>
    /// Gets the directory associated with this instance.
    /// </summary>
    public DirectoryPath Directory => _directory.Value;

    /// <summary>
    /// Attempts to delete the underlying directory resource, ignoring any exceptions that occur during the operation.
    /// </summary>
    public void Dispose()
    {
        // cleanup when we're done
        try
        {
            // Reading Value would create the folder just to delete it, so an untouched instance
            // does nothing.
            if (_directory.IsValueCreated)
            {
                // Errors such as locked files are ignored, so the folder may remain after Dispose.
                _directory.Value.DeleteRecursive();
            }
        }
        catch
        {
            // Ignored.
        }
    }

    /// <summary>
    /// Creates a new TempDirectory instance for a uniquely named temporary directory within the system's temporary folder.
    /// </summary>
    /// <param name="directoryName">The name to use for the temporary directory. If null, a random name is generated.</param>
    /// <returns>A TempDirectory object representing the created temporary directory. Must be disposed when no longer needed to clean up the directory.</returns>
    public static TempDirectory Create(string? directoryName = null)
    {
        // get a random directory
        string file = Path.Combine(Path.GetTempPath(), directoryName ?? Path.GetRandomFileName().Replace(".", string.Empty));

        // A caller-supplied name is used as is, so two instances with the same name share one
        // folder and disposing either deletes it.
        return new TempDirectory(file);
    }

    /// <summary>
    /// Gets a random file name.  
    /// </summary>
    /// <param name="extension">An optional file extension to use</param>
    /// <returns>A random file path inside the directory</returns>
    public FilePath GetFile(string? extension = null)
    {
        // GetRandomFileName already includes a random extension, so the result looks like
        // "abc12345.xyz.png" when an extension is given.
        var file = Path.GetRandomFileName();

        if (!string.IsNullOrWhiteSpace(extension))
        {
            file = file + '.' + extension.Trim('.');
        }

        return Directory.CombineWithFilePath(file);
    }
}

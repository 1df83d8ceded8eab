/*
 * Groups file, directory and path abstractions into one object that Injectio registers as a
 * singleton, with a static fallback instance for callers outside injection.
 */
using Injectio.Attributes;

namespace DorneBex.Core.IO;

[Injectable(InjectAs.Singleton)]
public class FileSystem
{
    private static FileSystem? _default;

    public FileSystem(IFile file, IDirectory directory, IPath path)
    {
        File = file;
        Directory = directory;
        Path = path;
    }

    /// <summary>
    /// Built on first read and reused after that; this instance is separate from any one the
    /// container creates.
    /// </summary>
    public static FileSystem Default => _default ??= new FileSystem(new FileEx(), new DirectoryEx(), new PathEx());

    public IDirectory Directory { get; private set; }

    public IFile File { get; private set; }

    public IPath Path { get; private set; }
}

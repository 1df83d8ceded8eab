namespace System.Diagnostics;

/// <summary>
/// Starts processes through the operating system shell.
/// </summary>
public static class ProcessUtilities
{
    /// <summary>
    /// Opens the file, folder or program at the path with the application the shell associates
    /// with it.
    /// </summary>
    public static Process? Execute(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        return Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}

using System.Diagnostics;

namespace ELBELIA.ServiceApp;

/// <summary>
/// Starts other programs for the service app (App.Restart starts the next instance this way).
/// </summary>
internal static class ProcessUtilities
{
    /// <summary>
    /// Starts the program or document at <paramref name="path"/> through the shell and does not
    /// wait for it.
    /// </summary>
    public static Process? Execute(string path)
    {
        return Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}

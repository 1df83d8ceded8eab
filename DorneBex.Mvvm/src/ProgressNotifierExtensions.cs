namespace DorneBex.Mvvm;

/// <summary>
/// Extensions for <see cref="IProgressNotifier"/>.
/// </summary>
public static class ProgressNotifierExtensions
{
    /// <summary>
    /// Updates the status with an "..." counterpart.
    /// </summary>
    /// <param name="progressNotifier">This <see cref="IProgressNotifier"/>.</param>
    /// <param name="status">The status text (ellipsis not supplied in the <paramref name="status" /> parameter).</param>
    public static void UpdateStatusWithEllipsis(this IProgressNotifier progressNotifier, string status)
    {
        // The ellipsis is always appended, so a status that already ends in "..." gets six dots.
        progressNotifier.UpdateStatus(status + "...");
    }
}

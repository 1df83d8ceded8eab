/*
 * Carries the flags a push error handler returns, with shortcuts for three common outcomes. Each
 * shortcut builds a new instance, so a `with` copy never changes shared state.
 */
namespace DorneBex.DataSync.CloudSync;

public record HandleSyncErrorResult(
    bool ShouldReQueueItem = false,
    bool ShouldNotifyUser = false,
    bool ExperiencedFatalError = false,
    string? FatalErrorMessage = null,
    bool AllowPushContinuation = false,
    bool ShouldRetry = false
)
{
    public static HandleSyncErrorResult Handled => new(AllowPushContinuation: true);
    public static HandleSyncErrorResult Requeue => new(ShouldReQueueItem: true);
    public static HandleSyncErrorResult Retry => new(ShouldRetry: true);
};

namespace DorneBex.Licensing.Subscription.EventArgs;

/// <summary>
/// Event arguments for token refresh failed events
/// </summary>
public class TokenRefreshFailedEventArgs : AsyncEventArgs
{
    /// <summary>
    /// Initializes a new instance of the TokenRefreshFailedEventArgs class
    /// </summary>
    /// <param name="message">The failure message</param>
    /// <param name="exception">The exception that caused the failure</param>
    public TokenRefreshFailedEventArgs(string message, Exception exception)
    {
        // Both values are stored as passed, so handlers should not assume Exception is non-null
        // unless every raiser supplies one.
        Message = message;
        Exception = exception;
    }

    /// <summary>
    /// Gets the failure message
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Gets the exception that caused the failure
    /// </summary>
    public Exception Exception { get; }
}

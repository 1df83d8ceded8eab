/*
 * Signals that no authorization token could be obtained, with flags for whether the user is logged
 * out and whether the failure is transient.
 */
namespace DorneBex.DataSync.Exceptions;

public class AuthorizationTokenNotAvailableException : Exception
{
    public bool UserNotLoggedIn { get; init; }
    /// <summary>
    /// No constructor sets this, so it stays false unless the caller sets it in an object
    /// initializer.
    /// </summary>
    public bool IsTransient { get; init; } = false;

    public AuthorizationTokenNotAvailableException(string message) : base(message)
    {
        UserNotLoggedIn = false;
    }

    public AuthorizationTokenNotAvailableException(bool userNotLoggedIn, string message) : base(message)
    {
        UserNotLoggedIn = userNotLoggedIn;
    }

    public AuthorizationTokenNotAvailableException(bool userNotLoggedIn, string message, Exception innerException) : base(message, innerException)
    {
        UserNotLoggedIn = userNotLoggedIn;
    }
}

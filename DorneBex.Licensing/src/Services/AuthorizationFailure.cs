using DorneBex.Licensing.Exceptions;
using Microsoft.Identity.Client;

namespace DorneBex.Licensing.Services;

/// <summary>
/// Classifies exceptions encountered while acquiring an authorization token, so that callers
/// can decide whether silently retrying would just obscure the persistent problem.
/// Kept free of MSAL transport detail (e.g. ADB2C AADB2C##### errors arrive as MSAL exceptions).
/// </summary>
public static class AuthorizationFailure
{
    /// <summary>
    /// Returns <see langword="true"/> when the exception indicates that token acquisition cannot
    /// succeed without the user signing in again, or that no usable token exists. Retrying such
    /// exceptions silently (as a heartbeat would) only repeats the identical failure.
    /// </summary>
    public static bool IsNonRetryable(Exception exception)
    {
        // Walks the whole InnerException chain, because wrappers may hide the underlying MSAL or
        // token exception.
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is MsalUiRequiredException
                || current is AccountTokenNotAvailableException
                || current is AuthorizationTokenNotAvailableException)
            {
                return true;
            }
        }

        // Any other exception, including transient network errors, is treated as retryable.
        return false;
    }
}

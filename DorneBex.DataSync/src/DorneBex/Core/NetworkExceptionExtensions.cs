using Polly.CircuitBreaker;

namespace DorneBex.Core;

internal static class NetworkExceptionExtensions
{
    /// <summary>
    /// The leading space in " host" stops it matching inside longer words that merely end in
    /// "host".
    /// </summary>
    private static readonly string[] NetworkKeywords = ["hostname", " host", "connect", "android_getaddrinfo"];

    public static bool IsNetworkException(this Exception ex) {

        // Cancellations count as network failures too, so a timeout or a caller cancelling is
        // handled the same way as a lost connection.
        if (ex is System.Net.WebException
            || ex is OperationCanceledException
            || ex is HttpRequestException
            || ex is BrokenCircuitException
            || ex.IsJavaNetworkException()) {
            return true;
        }

        // Recurses so that network failures wrapped at any depth of aggregate exceptions are
        // detected.
        return ex is AggregateException agEx && agEx.InnerExceptions.Any(IsNetworkException);
    }

    // I would like a better indication of a network unavailability! :(
    // Sadly, exceptions from Xamarin.Android are bubbling up, and they don't use 
    // standard .NET Exceptions that I can track. :(
    // For any exception that does not originate from the .NET
    // domain, we need to do a string compare on the exception name and message.) :(
    public static bool IsJavaNetworkException(this Exception? ex) {
        if (ex is null) {
            return false;
        }

        // Matches on the type name because these exception types are not .NET network types and
        // cannot be tested with "is".
        if (ex.GetType().Name.ContainsIgnoreCase("UnknownHost")) {
            return true;
        }

        return NetworkKeywords.Any(keyword => ex.Message.ContainsIgnoreCase(keyword));
    }
}

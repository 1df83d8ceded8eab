namespace Microsoft.Extensions.Logging;

/// <summary>
/// The one-argument form the project's callers use: logs an exception under its own message.
/// </summary>
public static class ExceptionLoggerExtensions
{
    public static void LogCritical(this ILogger logger, Exception exception) =>
        logger.LogCritical(exception, "{Message}", exception?.Message);

    public static void LogError(this ILogger logger, Exception exception) =>
        logger.LogError(exception, "{Message}", exception?.Message);

    public static void LogWarning(this ILogger logger, Exception exception) =>
        logger.LogWarning(exception, "{Message}", exception?.Message);
}

/*
 * Groups retry count and interval in milliseconds with break threshold and duration in seconds.
 */
namespace DorneBex.DataSync;

public record ResilienceOptions(int NumberOfRetries, int RetryIntervalInMilliseconds, int ExceptionsAllowedBeforeBreaking, int DurationOfBreakInSeconds);

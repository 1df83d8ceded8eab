/*
 * Builds a delegate that runs an HTTP call through jittered wait-and-retry wrapped around one
 * process-wide circuit breaker, so every failed attempt, retries included, counts toward tripping
 * the breaker. Missing options are filled from ILicensingSettings. Only a thrown
 * HttpRequestException is retried; BrokenCircuitException from an open circuit and any other
 * exception reach the caller, and a non-success response returned without throwing is passed back
 * unchanged.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.CircuitBreaker;
using Polly.Contrib.WaitAndRetry;

namespace DorneBex.Licensing.Ioc;

public static class PollyPolicies
{
    /// <summary>
    /// Created on the first GetRetryPolicyFunc call and reused after that, so break thresholds in
    /// later calls' options are never applied to it.
    /// </summary>
    private static AsyncCircuitBreakerPolicy circuitBreakerPolicy = null!;

    public static Func<Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>> GetRetryPolicyFunc(ILicensingSettings settings, ILogger logger, PollyRetryPolicyOptions options)
    {
        options ??= new()
        {
            NumberOfRetries = settings.DefaultRetryPolicyNumberOfTries,
            RetryIntervalInMilliseconds = settings.DefaultRetryPolicyRetryMultipleInMilliseconds,
            ExceptionsAllowedBeforeBreaking = settings.DefaultExceptionsAllowedBeforeBreaking,
            DurationOfBreakInSeconds = settings.DefaultDurationOfBreakInSecond
        };

        // This also applies to caller-supplied options, which are changed in place; a threshold
        // below one becomes the settings default.
        if (options.ExceptionsAllowedBeforeBreaking < 1)
        {
            options.ExceptionsAllowedBeforeBreaking = settings.DefaultExceptionsAllowedBeforeBreaking;
        }

        // Make sure CircuitBreakerPolicy is a singleton
        circuitBreakerPolicy ??= Policy
            .Handle<Exception>(ex => !AuthorizationFailure.IsNonRetryable(ex))
            .CircuitBreakerAsync(options.ExceptionsAllowedBeforeBreaking, TimeSpan.FromSeconds(options.DurationOfBreakInSeconds));

        return (action) => RetryPolicy(action, logger, options, circuitBreakerPolicy);
    }

    private static async Task<HttpResponseMessage> RetryPolicy(Func<Task<HttpResponseMessage>> action, ILogger logger, PollyRetryPolicyOptions options, AsyncCircuitBreakerPolicy circuitBreakerPolicy)
    {
        // Example: NumberOfRetries 3 gives three jittered delays, the first near
        // RetryIntervalInMilliseconds, so the action runs at most four times.
        var delay = Backoff.DecorrelatedJitterBackoffV2(TimeSpan.FromMilliseconds(options.RetryIntervalInMilliseconds), options.NumberOfRetries);

        // The breaker runs inside the retry, so each retry passes through the breaker and fails at
        // once if it has opened.
        var policyResult = await Policy
            .Handle<HttpRequestException>(ex => true)
            .Or<BrokenCircuitException>(bcex => false)
            .WaitAndRetryAsync(delay, (ex, timespan) => { logger.LogWarning("Wait and retry: {0}", timespan); })
            .ExecuteAsync(() => circuitBreakerPolicy.ExecuteAsync(async () =>
            {
                var httpResponseMessage = await action.Invoke();
                return httpResponseMessage;
            }));

        return policyResult;
    }

}

public class PollyRetryPolicyOptions
{
    public int NumberOfRetries { get; set; }
    public int RetryIntervalInMilliseconds { get; set; }
    /// <summary>
    /// Read only when the shared circuit breaker is first created.
    /// </summary>
    public int ExceptionsAllowedBeforeBreaking { get; set; }
    public int DurationOfBreakInSeconds { get; set; }
}

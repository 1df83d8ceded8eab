using Polly;
using Polly.CircuitBreaker;
using DorneBex.DataSync.Exceptions;

namespace DorneBex.DataSync.CloudSync;

/// <summary>
/// Stops repeated push attempts while authorization keeps failing.
///
/// After the configured number of consecutive hard auth failures the breaker OPENS: further push
/// attempts are skipped without hitting the cloud until the break duration elapses, at which time a
/// single probe is allowed through. A success closes it and resumes pushing immediately.
///
/// Only <see cref="AuthorizationTokenNotAvailableException"/> marked non-transient counts toward
/// opening. Transient auth failures must NOT trip the breaker.
/// </summary>
public sealed class SyncAuthCircuitBreaker
{
    /// <summary>
    /// With the defaults, the third consecutive non-transient failure opens the breaker for two
    /// minutes.
    /// </summary>
    public const int DefaultConsecutiveFailuresBeforeBreaking = 3;
    public static readonly TimeSpan DefaultBreakDuration = TimeSpan.FromMinutes(2);

    private readonly AsyncCircuitBreakerPolicy _policy;

    public SyncAuthCircuitBreaker(
        int? consecutiveFailuresBeforeBreaking = null,
        TimeSpan? breakDuration = null)
    {
        // Transient failures and other exceptions pass through uncounted. Polly also leaves the
        // consecutive count alone for them.
        _policy = Policy
            .Handle<AuthorizationTokenNotAvailableException>(ex => !ex.IsTransient)
            .CircuitBreakerAsync(
                exceptionsAllowedBeforeBreaking:
                    consecutiveFailuresBeforeBreaking ?? DefaultConsecutiveFailuresBeforeBreaking,
                durationOfBreak: breakDuration ?? DefaultBreakDuration);
    }

    /// <summary>True while the breaker is open (deliberately skipping push attempts).</summary>
    public bool IsOpen => _policy.CircuitState == CircuitState.Open;

    /// <summary>Closes the breaker.</summary>
    public void Reset() => _policy.Reset();

    /// <summary>
    /// Runs <paramref name="push"/> through the breaker. If the breaker is open and the break
    /// duration has not elapsed, throws <see cref="BrokenCircuitException"/> without invoking push.
    /// A non-transient <see cref="AuthorizationTokenNotAvailableException"/> from push counts toward
    /// opening; any success closes the breaker.
    /// </summary>
    public Task ExecuteAsync(Func<Task> push) => _policy.ExecuteAsync(push);
}

/*
 * Supplies clock readings and creates timers, registered as one shared instance. Each timer it
 * creates gets a logger from the injected factory.
 */
using System.Diagnostics;
using DotNext;
using Microsoft.Extensions.Logging;

namespace DorneBex.Core.Timers;

[InjectableAttribute<ITimerProvider>(InjectAs.Singleton)]
public class TimerProvider : ITimerProvider
{
    public TimerProvider(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
        _stopwatch = Stopwatch.StartNew();
    }

    public DateTime Now => DateTime.Now;

    /// <summary>
    /// Counts stopwatch ticks since this provider was built, at Stopwatch.Frequency per second, not
    /// DateTime ticks. Unlike Now, which is local time, this does not jump when the clock changes.
    /// </summary>
    public long Ticks => _stopwatch.ElapsedTicks;

    public DateTime UtcNow => DateTime.UtcNow;

    public IOneShotTimer CreateOneShotTimer()
    {
        return new OneShotTimer(_loggerFactory.CreateLogger<OneShotTimer>());
    }

    public IOneShotTimer CreateOneShotTimer(TimerCallback callback)
    {
        return new OneShotTimer(callback, _loggerFactory.CreateLogger<OneShotTimer>());
    }

    public IPeriodicTimer CreatePeriodicTimer(TimerCallback callback, TimeSpan period)
    {
        return new PeriodicTimer(callback, period, _loggerFactory.CreateLogger<PeriodicTimer>());
    }

    private readonly ILoggerFactory _loggerFactory;
    private readonly Stopwatch _stopwatch;
}

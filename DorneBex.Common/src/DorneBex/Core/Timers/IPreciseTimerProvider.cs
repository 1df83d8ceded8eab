/*
 * Extends the timer factory with a precision value, precise one-shot and periodic timer creation,
 * and provider-wide start and stop.
 */
using System;

namespace DorneBex.Core.Timers;

public interface IPreciseTimerProvider : ITimerProvider, IDisposable
{
	int Precision { get; }
	IPreciseOneShotTimer CreatePreciseOneShotTimer(TimerCallback callback);
	IPrecisePeriodicTimer CreatePrecisePeriodicTimer(TimerCallback callback, TimeSpan period);
	void Start();
	void Stop();
}

/*
 * Supplies local time, UTC time and a tick count, plus factories for one-shot and periodic timers.
 */
using System;

namespace DorneBex.Core.Timers;

public interface ITimerProvider
{
	DateTime Now { get; }
	long Ticks { get; }
	DateTime UtcNow { get; }
	IOneShotTimer CreateOneShotTimer();
	IOneShotTimer CreateOneShotTimer(TimerCallback callback);
	IPeriodicTimer CreatePeriodicTimer(TimerCallback callback, TimeSpan period);
}

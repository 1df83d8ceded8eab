/*
 * Shared precise-timer contract: a nullable due time with change notification, callback
 * invocation, reset when elapsed, and stop.
 */
using System;

namespace DorneBex.Core.Timers;

public interface IPreciseTimer
{
	event EventHandler DueTimeChanged;
	DateTime? DueTime { get; }
	void Callback();
	bool ResetIfElapsed();
	void Stop();
}

/*
 * Adds run state and a start call that takes a due time to the shared precise-timer contract.
 */
using System;

namespace DorneBex.Core.Timers;

public interface IPreciseOneShotTimer : IPreciseTimer
{
	bool IsRunning { get; }
	void Start(TimeSpan dueTime);
}

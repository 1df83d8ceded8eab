/*
 * Adds run state, an adjustable period and a parameterless start to the precise-timer contract.
 */
using System;

namespace DorneBex.Core.Timers;

public interface IPrecisePeriodicTimer : IPreciseTimer
{
	bool IsRunning { get; }
	TimeSpan Period { get; set; }
	void Start();
}

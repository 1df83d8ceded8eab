/*
 * A disposable one-shot timer exposing an awaitable reset event, with start and stop calls that
 * report success.
 */
using System;
using DotNext.Threading;

namespace DorneBex.Core.Timers;

public interface IOneShotTimer : IDisposable
{
	AsyncManualResetEvent ElapsedEvent { get; }
	bool IsRunning { get; }
	bool Start(TimeSpan dueTime);
	bool Stop();
}

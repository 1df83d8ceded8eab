/*
 * A repeating timer with an adjustable period and asynchronous start, stop and disposal.
 */
using System;
using System.Threading.Tasks;

namespace DorneBex.Core.Timers;

public interface IPeriodicTimer : IAsyncDisposable, IDisposable
{
	bool IsRunning { get; }
	TimeSpan Period { get; set; }
	Task Start();
	Task Stop();
}

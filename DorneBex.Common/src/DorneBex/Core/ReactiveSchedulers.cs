/*
 * Hands out the thread-pool scheduler as the shared scheduler for throttling reactive streams.
 */
using System.Reactive.Concurrency;

namespace DorneBex.Core;

public static class ReactiveSchedulers
{
	public static IScheduler ThrottleScheduler => ThreadPoolScheduler.Instance;
}

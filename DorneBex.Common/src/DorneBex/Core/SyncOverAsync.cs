using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.Core;

public static class SyncOverAsync
{
	/// <summary>
	/// Schedules on the default thread pool, not the current synchronization context.
	/// </summary>
	private static readonly TaskFactory TaskFactory = new(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

	/// <summary>
	/// Runs the asynchronous work on the thread pool and blocks until it has finished, rethrowing
	/// its exception.
	/// </summary>
	public static void RunSync(Func<Task> func)
		=> TaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
}

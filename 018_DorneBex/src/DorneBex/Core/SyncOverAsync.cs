using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.Core;

public static class SyncOverAsync
{
	/// <summary>
	/// Schedules on the default thread pool, not the current synchronization context.
	/// </summary>
	private static readonly TaskFactory TaskFactory = new(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);
}

/*
 * Lets event handlers attach asynchronous work to the event args. Each AddHandlingTask call folds
 * the new work into HandlingTask under a lock. The new work either runs alongside the existing
 * chain or starts after it finishes.
 */
namespace DorneBex.DataSync
{
	public class SimpleAsyncEventArgs : EventArgs
	{
		readonly object _handlingTaskLock = new object();
		Task _handlingTask;
		public Task HandlingTask
		{
			get
			{
				lock ( _handlingTaskLock ) {
					return _handlingTask;
				}
			}
			protected set
			{
				lock ( _handlingTaskLock ) {
					_handlingTask = value;
				}
			}
		}

		public void AddHandlingTask( Func<Task> func, bool executeSequentially = false )
		{
			lock ( _handlingTaskLock ) {
				var existingTask = _handlingTask;
				// Example: adding A, then B concurrently, then C sequentially gives
				// RunSequentially(RunConcurrent(A, B), C).
				_handlingTask = existingTask == null
					? InvokeAsTask( func )
					: executeSequentially ? RunSequentially( existingTask, func ) : RunConcurrent( existingTask, func );
			}
		}

		private static Task InvokeAsTask( Func<Task> func )
		{
			try {
				// A synchronous throw becomes a faulted task, so it surfaces when HandlingTask is
				// awaited rather than inside AddHandlingTask.
				return func();
			}
			catch ( Exception ex ) {
				return Task.FromException( ex );
			}
		}

		private static async Task RunConcurrent( Task existingTask, Func<Task> func )
		{
			var newTask = InvokeAsTask( func );
			// The new work starts at once; the combined task completes only when both have
			// finished.
			await Task.WhenAll( existingTask, newTask ).ConfigureAwait( false );
		}

		private static async Task RunSequentially( Task existingTask, Func<Task> func )
		{
			try {
				await existingTask.ConfigureAwait( false );
			}
			finally {
				// The finally runs func even if earlier work faulted. If func faults too, its
				// exception replaces the earlier one.
				await InvokeAsTask( func ).ConfigureAwait( false );
			}
		}
	}
}

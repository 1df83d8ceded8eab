/*
 * Wraps the Datasync SQLite offline store so that raw non-queries, queries, reads, upserts and
 * deletes each run under a lease counted in _operationsInFlight. Each wrapper takes the lease with
 * EnterOperation, awaits the base store, and releases it with ExitOperation in a finally block.
 * Teardown, through CloseAsync, DisposeAsync or Dispose(bool), goes through MarkClosedAndGetDrain.
 * That sets _closed, so new calls throw ObjectDisposedException, and then waits up to DrainTimeout
 * for running leases to finish before the base class closes the connection. SoftInitialize runs
 * the normal InitializeAsync path but skips the offline-store setup step.
 */
using DorneBex.Data.SQLite;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Datasync.Client.Table;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync
{
	public class NonQueryExecutingOfflineSQLiteStore : OfflineSQLiteStore, IGenericSqlite, IAsyncDisposable
	{
		// Upper bound for how long teardown waits for in-flight operations to finish.
		private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds( 10 );

		// Lease mechanism: teardown flips '_closed' and waits (bounded) until every in-flight leased
		// operation has exited BEFORE the connection is dropped. Every store call -- async and
		// synchronous, queries and writes -- holds a lease. The flag + lock keeps the read-modify-write
		// pairs atomic.
		private readonly object _leaseGate = new object();
		/// <summary>
		/// Number of leases currently held; read and written only inside _leaseGate.
		/// </summary>
		private int _operationsInFlight;
		/// <summary>
		/// Set on the first teardown and never cleared, so a closed store refuses all later
		/// operations.
		/// </summary>
		private bool _closed;
		/// <summary>
		/// Set after a teardown has waited once, whether or not the drain finished, so a later
		/// teardown call does not wait again.
		/// </summary>
		private bool _drainAttempted;
		/// <summary>
		/// Created only when teardown starts while leases are held; ExitOperation completes it when
		/// the count falls to zero.
		/// </summary>
		private TaskCompletionSource<bool> _drained;

		public NonQueryExecutingOfflineSQLiteStore(string connectionString, ILogger logger)
			: base(connectionString, logger)
		{
		}
		

		/// <summary>
		/// Runs the statement through the base store's internal non-query path, holding a lease
		/// like every other call.
		/// </summary>
		public void ExecuteNonQuery(string sqlStatement, Dictionary<string, object> parameters = null)
		{
			EnterOperation();
			try
			{
				ExecuteNonQueryInternal(sqlStatement, parameters);
			}
			finally
			{
				ExitOperation();
			}
		}

		/// <summary>
		/// Read by InitializeOfflineStoreAsync to decide whether to skip the base setup; true only
		/// while SoftInitialize is awaiting.
		/// </summary>
		bool _softInitialize = false;
		/// <summary>
		/// Initializes the store without running the offline store initialization again.
		/// </summary>
		/// <param name="token"></param>
		/// <returns></returns>
		public async Task SoftInitialize(CancellationToken? token = null)
		{
			_softInitialize = true;
			try
			{
				await InitializeAsync(token ?? CancellationToken.None);
			}
			finally
			{
				// Reset in finally so a failed or cancelled initialization does not leave later
				// InitializeAsync calls skipping setup.
				_softInitialize = false;
			}
		}

		protected override Task InitializeOfflineStoreAsync( CancellationToken cancellationToken )
		{
			if ( _softInitialize ) {
				return Task.CompletedTask;
			}
			// This method is not async, so only a SQLiteException thrown before the base call
			// returns its task is logged here; a failure inside the returned task reaches the
			// awaiter unlogged.
			try
			{
				return base.InitializeOfflineStoreAsync( cancellationToken );
			}
			catch (SQLiteException ex)
			{
				Logger.LogError(ex.SqliteMessage);
				throw;
			}
		}

		/// <summary>
		/// The wrapper awaits inside try instead of returning the base task directly; otherwise the
		/// finally would release the lease before the query finished.
		/// </summary>
		public async new Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sqlStatement, IDictionary<string, object> parameters = null, CancellationToken cancellationToken = default)
		{
			EnterOperation();
			try
			{
				return await base.ExecuteQueryAsync(tableName, sqlStatement, parameters, cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				ExitOperation();
			}
		}

		public async new Task<IList<JObject>> ExecuteQueryAsync(JObject definition, string sqlStatement, IDictionary<string, object> parameters = null, CancellationToken cancellationToken = default)
		{
			EnterOperation();
			try
			{
				return await base.ExecuteQueryAsync(definition, sqlStatement, parameters, cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				ExitOperation();
			}
		}
		public override async Task<JObject> GetItemAsync(string tableName, string id, CancellationToken cancellationToken = default)
		{
			EnterOperation();
			try
			{
				return await base.GetItemAsync(tableName, id, cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				ExitOperation();
			}
		}

		public override async Task<Page<JObject>> GetPageAsync( QueryDescription query, CancellationToken cancellationToken = default )
		{
			EnterOperation();
			try
			{
				return await base.GetPageAsync( query, cancellationToken ).ConfigureAwait(false);
			}
			finally
			{
				ExitOperation();
			}
		}

		public override async Task<IList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
		{
			EnterOperation();
			try
			{
				return await base.GetTablesAsync(cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				ExitOperation();
			}
		}

		public override async Task UpsertAsync(string tableName, IEnumerable<JObject> items, bool ignoreMissingColumns, CancellationToken cancellationToken = default)
		{
			EnterOperation();
			try
			{
				await base.UpsertAsync(tableName, items, ignoreMissingColumns, cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				ExitOperation();
			}
		}

		public override async Task DeleteAsync(QueryDescription query, CancellationToken cancellationToken = default)
		{
			EnterOperation();
			try
			{
				await base.DeleteAsync(query, cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				ExitOperation();
			}
		}

		public override async Task DeleteAsync(string tableName, IEnumerable<string> ids, CancellationToken cancellationToken = default)
		{
			EnterOperation();
			try
			{
				await base.DeleteAsync(tableName, ids, cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				ExitOperation();
			}
		}

		/// <summary>
			/// Lease a store operation, blocking new work while teardown is in progress. Every store call --
			/// async, synchronous write AND query -- holds a lease across its duration: teardown drains it
			/// before dropping the connection.
			/// </summary>
		private void EnterOperation()
		{
			lock ( _leaseGate )
			{
				// The check and the increment share one lock, so teardown cannot set _closed
				// between them and miss an operation.
				if ( _closed ) {
					throw new ObjectDisposedException( nameof( NonQueryExecutingOfflineSQLiteStore ), "The project store was closed while this operation was starting." );
				}
				_operationsInFlight++;
			}
		}

		/// <summary>
			/// End a store operation; the last one out signals the waiting teardown.
			/// </summary>
		private void ExitOperation()
		{
			lock ( _leaseGate )
			{
				// With no teardown pending, _drained is null and nothing is signalled;
				// TrySetResult tolerates a second completion if the count reaches zero again.
				if ( --_operationsInFlight == 0 ) {
					_drained?.TrySetResult( true );
				}
			}
		}

		/// <summary>
		/// Returns null when no lease is held or a drain was already waited on, and otherwise
		/// returns the task to wait on. Example: with two leases held it returns _drained.Task; the
		/// first ExitOperation leaves the count at 1, and the second brings it to 0 and completes
		/// the task.
		/// </summary>
		private Task MarkClosedAndGetDrain()
		{
			lock ( _leaseGate )
			{
				_closed = true;
				if ( _operationsInFlight == 0 || _drainAttempted ) {
					return null;
				}
				// RunContinuationsAsynchronously keeps the waiting teardown from resuming inline
				// inside ExitOperation while _leaseGate is held.
				_drained ??= new TaskCompletionSource<bool>( TaskCreationOptions.RunContinuationsAsynchronously );
				Logger.LogDebug( "Waiting for {count} in-flight store operation(s) before closing the connection", _operationsInFlight );
				return _drained.Task;
			}
		}

		private void MarkDrainAttempted()
		{
			lock ( _leaseGate )
			{
				_drainAttempted = true;
			}
		}

		public async Task CloseAsync()
		{
			var drain = MarkClosedAndGetDrain();
			if ( drain != null ) {
				using ( var timeoutSource = new CancellationTokenSource() )
				{
					// Whichever finishes first wins, so teardown waits at most DrainTimeout.
					var completed = await Task.WhenAny( drain, Task.Delay( DrainTimeout, timeoutSource.Token ) ).ConfigureAwait( false );
					// Cancels the pending delay so its timer does not outlive the close.
					timeoutSource.Cancel();
					if ( completed != drain ) {
						Logger.LogError( "Timed out after {seconds}s awaiting in-flight store operations; closing the SQLite connection anyway", DrainTimeout.TotalSeconds );
					}
					// Recording the attempt lets a later Dispose(bool) on this instance skip a
					// second wait.
					MarkDrainAttempted();
				}
			}
			// The connection is dropped even after a timeout, so leases still running at that
			// point may fail.
			base.Dispose();
		}

		public async ValueTask DisposeAsync()
		{
			await CloseAsync().ConfigureAwait( false );
			GC.SuppressFinalize( this );
		}

		protected override void Dispose(bool disposing)
		{
			if ( disposing ) {
				var drain = MarkClosedAndGetDrain();
				if ( drain != null ) {
					// Blocks the calling thread for up to DrainTimeout, unlike CloseAsync.
					if ( !drain.Wait( DrainTimeout ) ) {
						Logger.LogError( "Timed out after {seconds}s waiting for in-flight store operations; closing the SQLite connection anyway", DrainTimeout.TotalSeconds );
					}
					MarkDrainAttempted();
				}
			}
			base.Dispose( disposing );
		}
	}
}

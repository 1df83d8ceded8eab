/*
 * Wraps a SQLite SAVEPOINT issued through DataStorage.ExecuteNonQuery. Create opens it, Commit
 * releases it, and Rollback, which DisposeAsync also calls, rolls back to it and then releases it.
 * The _handled flag lets only the first of Commit, Rollback or dispose run SQL, so disposing after
 * a commit does nothing.
 */
using DorneBex.Data.SQLite;

namespace DorneBex.DataSync
{
	public sealed class Savepoint : ISavepoint, IAsyncDisposable
	{
		static long _transactionId = 0;

		readonly DataStorage _storage;
		int _handled = 0;
		int _nestedCount = 0;

		Savepoint( DataStorage storage, string name )
		{
			if ( string.IsNullOrWhiteSpace( name ) ) {
				throw new ArgumentException( "Value cannot be null or whitespace.", nameof( name ) );
			}

			_storage = storage ?? throw new ArgumentNullException( nameof( storage ) );
			Name = name;
		}

		public string Name { get; }

		public async ValueTask DisposeAsync()
		{
			await Rollback();
		}

		public ValueTask Commit()
		{
			if ( Interlocked.CompareExchange( ref _handled, 1, 0 ) != 0 ) {
				return new ValueTask();
			}

			_storage.ExecuteNonQuery( "RELEASE " + QuoteName( Name ) );
			return new ValueTask();
		}

		public ValueTask Rollback()
		{
			if ( Interlocked.CompareExchange( ref _handled, 1, 0 ) != 0 ) {
				return new ValueTask();
			}

			// ROLLBACK TO undoes the changes but leaves the savepoint open, so RELEASE follows to
			// remove it.
			_storage.ExecuteNonQuery( "ROLLBACK TO " + QuoteName( Name ) );
			_storage.ExecuteNonQuery( "RELEASE " + QuoteName( Name ) );
			return new ValueTask();
		}

		async ValueTask<ISavepoint> ISavepoint.CreateNestedSavepoint()
		{
			return await CreateNestedSavepoint();
		}

		public static ValueTask<Savepoint> Create( DataStorage storage, string name = null )
		{
			// Unnamed savepoints get process-wide numbered names such as sp_1 and sp_2.
			var spName = name ?? $"sp_{Interlocked.Increment( ref _transactionId )}";
			storage.ExecuteNonQuery( "SAVEPOINT " + QuoteName( spName ) );
			return new ValueTask<Savepoint>( new Savepoint( storage, spName ) );
		}

		public ValueTask<Savepoint> CreateNestedSavepoint()
		{
			// Nested names append a per-instance counter, so savepoint sp_3 yields sp_3_1, then
			// sp_3_2.
			return Create( _storage, $"{Name}_{Interlocked.Increment( ref _nestedCount )}" );
		}

		static string QuoteName( string name )
		{
			// Quotes the name as a SQL identifier and doubles any embedded quotes: a"b becomes
			// "a""b".
			return "\"" + ( name ?? string.Empty ).Replace( "\"", "\"\"" ) + "\"";
		}
	}
}

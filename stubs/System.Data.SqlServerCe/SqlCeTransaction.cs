// Stand-in for System.Data.SqlServerCe's SqlCeTransaction: a SQLite transaction on the connection.
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// The library's SqlCeTransaction derives from DbTransaction and has Connection and
    /// IsolationLevel, plus a Commit overload taking a CommitMode. This stub implements only
    /// IDisposable.
    /// </summary>
    public sealed class SqlCeTransaction : IDisposable
    {
        private readonly SqlCeConnection _connection;
        private readonly SQLiteTransaction _transaction;

        internal SqlCeTransaction(SqlCeConnection connection, SQLiteTransaction transaction)
        {
            _connection = connection;
            _transaction = transaction;
        }

        public void Commit()
        {
            try
            {
                _transaction.Commit();
            }
            catch (SQLiteException ex)
            {
                throw SqlCeException.From(ex);
            }
            finally
            {
                Release();
            }
        }

        public void Rollback()
        {
            try
            {
                _transaction.Rollback();
            }
            finally
            {
                Release();
            }
        }

        /// <summary>
        /// A transaction disposed without Commit rolls back.
        /// </summary>
        public void Dispose()
        {
            _transaction.Dispose();
            Release();
        }

        private void Release()
        {
            if (ReferenceEquals(_connection.ActiveTransaction, _transaction))
            {
                _connection.ActiveTransaction = null;
            }
        }
    }
}

/*
 * Hands out one SqlCeConnection per managed thread, all built from the same connection string, and
 * tracks at most one transaction per thread. Connections and transactions live in dictionaries
 * keyed by ManagedThreadId, and every read or change of those dictionaries happens under one lock
 * object. The Connection getter creates or reopens the calling thread's connection on demand.
 * Since lookup is by thread id, a transaction must be committed or rolled back on the thread that
 * began it. After Dispose, the getter throws.
 */
using System.Data;
using System.Data.SqlServerCe;

namespace DorneBex.Data.SqlCe
{
    public class SqlCeConnectionPool : IDisposable
    {
        /// <summary>
        /// Guards both dictionaries and IsDisposed. The lock is re-entrant, so BeginTransaction can
        /// read Connection while already holding it.
        /// </summary>
        private readonly object _connectionsPadlock = new object();
        private readonly SqlCeErrorHandler _errorHandler = new SqlCeErrorHandler();
        /// <summary>
        /// Maps a thread id to the transaction begun on that thread; commit and rollback remove the
        /// entry.
        /// </summary>
        private Dictionary<int, SqlCeTransaction> _transactions;

        /// <summary>
        /// Maps a thread id to that thread's connection; Dispose sets it to null.
        /// </summary>
        private Dictionary<int, SqlCeConnection> _connections;

        public SqlCeConnectionPool(string connectionString)
        {
            _connections = new Dictionary<int, SqlCeConnection>();
            _transactions = new Dictionary<int, SqlCeTransaction>();

            ConnectionString = connectionString;
        }

        public SqlCeConnection Connection
        {
            get
            {
                lock (_connectionsPadlock)
                {
                    if (IsDisposed)
                    {
                        throw new InvalidOperationException("The connection pool has been disposed");
                    }

                    var threadId = Thread.CurrentThread.ManagedThreadId;
                    SqlCeConnection tempConnection = null;

                    // A thread reuses its connection across calls, and a closed connection is
                    // reopened rather than replaced.
                    if (_connections.ContainsKey(threadId))
                    {
                        tempConnection = _connections[threadId];

                        if (tempConnection.State != ConnectionState.Open)
                        {
                            try
                            {
                                tempConnection.Open();
                            }
                            catch (SqlCeException sqlException)
                            {
                                // The SqlCe error is converted to the program's own exception type
                                // before the code decides how to react.
                                var exception = _errorHandler.GetDatabaseException(sqlException);

                                //If we get a file sharing exception, that means we lost the connection for some reason, but the file
                                //is still exclusively owned, so make sure we close everything and then open the main exclusive
                                //connection on its own
                                if (exception is Exceptions.DatabaseFileSharingException)
                                {
                                    // Recovery path: every pooled connection is closed first, then
                                    // this one is opened, leaving it as the only open connection
                                    // on the file.
                                    OpenExclusiveConnection(tempConnection);
                                }
                                else
                                {
                                    throw exception;
                                }
                            }
                        }
                    }
                    else
                    {
                        // On a thread's first request the connection is created here and
                        // registered only after it opens. If the open fails with anything other
                        // than a file-sharing error, nothing is added to the dictionary.
                        tempConnection = new SqlCeConnection(ConnectionString);

                        try
                        {
                            tempConnection.Open();
                        }
                        catch (SqlCeException sqlException)
                        {
                            var exception = _errorHandler.GetDatabaseException(sqlException);

                            //If we get a file sharing exception, that means we lost the connection for some reason, but the file
                            //is still exclusively owned, so make sure we close everything and then open the main exclusive
                            //connection on its own
                            if (exception is Exceptions.DatabaseFileSharingException)
                            {
                                // The new connection is not in the dictionary yet, so
                                // OpenExclusiveConnection closes only other threads' connections
                                // before opening this one.
                                OpenExclusiveConnection(tempConnection);
                            }
                            else
                            {
                                throw exception;
                            }
                        }

                        _connections.Add(threadId, tempConnection);
                    }

                    return tempConnection;
                }
            }
        }

        public string ConnectionString { get; }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void BeginTransaction()
        {
            lock (_connectionsPadlock)
            {
                // Calls do not nest: a second BeginTransaction on the same thread returns without
                // starting another, so the first Commit or Rollback ends the only transaction.
                if (_transactions.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                {
                    return;
                }

                // Uses the calling thread's connection, creating or reopening it if needed.
                var tempTransaction = Connection.BeginTransaction();
                _transactions.Add(Thread.CurrentThread.ManagedThreadId, tempTransaction);
            }
        }

        public void CommitTransaction()
        {
            SqlCeTransaction tempTransaction;

            lock (_connectionsPadlock)
            {
                if (!_transactions.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                {
                    return;
                }

                // The entry is removed under the lock and Commit runs after the lock is released.
                // If Commit throws, the entry is already gone, so a later Rollback on this thread
                // does nothing.
                tempTransaction = _transactions[Thread.CurrentThread.ManagedThreadId];

                _transactions.Remove(Thread.CurrentThread.ManagedThreadId);
            }

            tempTransaction.Commit();
        }

        /// <summary>
        /// Rolls back and forgets the current thread's transaction; if the thread has none, this
        /// does nothing.
        /// </summary>
        public void RollbackTransaction()
        {
            SqlCeTransaction tempTransaction;

            lock (_connectionsPadlock)
            {
                if (!_transactions.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                {
                    return;
                }

                tempTransaction = _transactions[Thread.CurrentThread.ManagedThreadId];

                _transactions.Remove(Thread.CurrentThread.ManagedThreadId);
            }

            // Runs outside the lock, the same way as in CommitTransaction.
            tempTransaction.Rollback();
        }

        protected void Dispose(bool disposing)
        {
            lock (_connectionsPadlock)
            {
                // Runs only once, because a second Dispose finds IsDisposed set and does nothing.
                if (disposing && !IsDisposed)
                {
                    foreach (var threadConnections in _connections)
                    {
                        if (threadConnections.Value == null)
                        {
                            continue;
                        }

                        SqlCeConnection connection = threadConnections.Value;

                        connection.Dispose();
                    }

                    // Later calls to Connection stop at the IsDisposed check before they reach
                    // this field.
                    _connections = null;

                    IsDisposed = true;
                }
            }
        }

        /// <summary>
        /// Called from the Connection getter while the lock is held. It closes every open pooled
        /// connection without removing or disposing it, then opens the given one. If that final
        /// Open fails, its exception is passed on without conversion.
        /// </summary>
        private void OpenExclusiveConnection(SqlCeConnection connection)
        {
            foreach (var threadConnections in _connections)
            {
                if (threadConnections.Value.State == ConnectionState.Open)
                {
                    threadConnections.Value.Close();
                }
            }

            connection.Open();
        }
    }
}

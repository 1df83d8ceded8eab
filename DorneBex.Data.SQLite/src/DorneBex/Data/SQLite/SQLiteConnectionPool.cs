/*
 * Hands each thread its own open SQLite connection, created from one connection string on first
 * request and kept in a map keyed by managed thread id. One lock guards the map for lookup,
 * creation, reopening and disposal, so two threads never race to add the same key. Each new or
 * reopened connection gets the statement trace handler and then the LoadExtensions hook. Dispose
 * closes every stored connection and leaves the pool unusable, after which Connection throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Threading;

namespace DorneBex.Data.SQLite
{
    /// <summary>
    /// SQLite database connection pool.
    /// This connection pool is thread safe.
    /// </summary>
    public class SQLiteConnectionPool : IDisposable
    {
        /// <summary>
        /// Keyed by ManagedThreadId. Entries are only ever added, never removed before Dispose,
        /// which sets the field to null.
        /// </summary>
        private Dictionary<int, SQLiteConnection>? _connections;
        private readonly object _connectionsPadlock = new();

        public SQLiteConnectionPool(string connectionString)
        {
            _connections = new Dictionary<int, SQLiteConnection>();
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Gets the connection for the current thread.
        /// </summary>
        public SQLiteConnection Connection
        {
            get
            {
                lock (_connectionsPadlock)
                {
                    // This check must come before the map access below, because Dispose nulls the
                    // map and the null-forgiving access relies on it.
                    if (IsDisposed)
                    {
                        throw new ObjectDisposedException("The connection pool has been disposed.");
                    }

                    var threadId = Thread.CurrentThread.ManagedThreadId;
                    SQLiteConnection result;

                    if (_connections!.ContainsKey(threadId))
                    {
                        result = _connections[threadId];

                        // Connection might be closed.
                        if (result.State != ConnectionState.Open)
                        {
                            result.Trace += SqlTrace;
                            result.Open();
                            // Runs after every reopen as well as after the first open, so an
                            // override may be called more than once for the same connection
                            // object.
                            LoadExtensions(result);
                        }
                    }
                    else
                    {
                        result = new SQLiteConnection(ConnectionString);
                        result.Trace += SqlTrace;
                        result.Open();
                        LoadExtensions(result);
                        _connections.Add(threadId, result);
                    }

                    return result;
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

        protected void Dispose(bool disposing)
        {
            lock (_connectionsPadlock)
            {
                // A second Dispose call finds IsDisposed already set and does nothing.
                if (disposing && !IsDisposed)
                {
                    // Dispose of connections
                    foreach (var item in _connections!)
                    {
                        if (item.Value != null)
                        {
                            var connection = item.Value;
                            connection.Trace -= SqlTrace;
                            connection.Dispose();
                        }
                    }

                    _connections = null;
                    IsDisposed = true;
                }
            }
        }

        /// <summary>
        /// Hook for subclasses, called with the connection already open and while the pool lock is
        /// held.
        /// </summary>
        protected virtual void LoadExtensions(SQLiteConnection connection)
        {
        }

        /// <summary>
        /// Debug.WriteLine is conditional on DEBUG, so statements reach the debug output under the
        /// category "SQL" only in debug builds.
        /// </summary>
        private void SqlTrace(object? sender, TraceEventArgs e)
            => Debug.WriteLine(e.Statement, "SQL");
    }
}

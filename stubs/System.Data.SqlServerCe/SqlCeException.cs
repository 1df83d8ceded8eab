// Stand-in for System.Data.SqlServerCe's SqlCeException: SQLite errors carried as SQL Server Compact native errors.
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeException : DbException
    {
        private const int GenericHResult = unchecked((int)0x80004005);
        private const long JetHResultBase = 0x80040000L;

        internal SqlCeException(string message, int nativeError, int hResult, Exception? innerException = null)
            : base(message, innerException)
        {
            NativeError = nativeError;
            HResult = hResult;
        }

        /// <summary>
        /// The SQL Server Compact error number, e.g. 25016 for a duplicate key; 0 when the error
        /// is told by its HResult instead.
        /// </summary>
        public int NativeError { get; }

        internal static SqlCeException FromNativeError(string message, int nativeError)
            => new(message, nativeError, GenericHResult);

        /// <summary>
        /// Table errors of the Jet family carry no native error; their number sits in the HResult
        /// above 0x80040000.
        /// </summary>
        internal static SqlCeException FromJetError(string message, int jetError, Exception? innerException = null)
            => new(message, 0, unchecked((int)(JetHResultBase + jetError)), innerException);

        internal static SqlCeException From(SQLiteException exception)
        {
            var code = (int)exception.ResultCode;
            var message = exception.Message;

            var nativeError = code switch
            {
                2067 or 1555 => 25016,  // UNIQUE / PRIMARY KEY: duplicate record
                787 => 25025,           // FOREIGN KEY
                1299 => 25005,          // NOT NULL
                _ => (code & 0xFF) switch
                {
                    13 => 25037,        // FULL
                    5 or 6 => 25035,    // BUSY / LOCKED: file held elsewhere
                    14 => 25046,        // CANTOPEN: file not found
                    26 => 25011,        // NOTADB: unknown file format
                    _ => 0
                }
            };

            if (nativeError != 0)
            {
                return new SqlCeException(message, nativeError, GenericHResult, exception);
            }

            if (message.Contains("no such table", StringComparison.OrdinalIgnoreCase))
            {
                return FromJetError(message, 3639, exception);
            }

            if (message.Contains("table", StringComparison.OrdinalIgnoreCase) && message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
            {
                return FromJetError(message, 3647, exception);
            }

            // Any other engine error keeps SQLite's own (non-zero) code.
            return new SqlCeException(message, code, GenericHResult, exception);
        }
    }
}

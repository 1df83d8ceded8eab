// Stand-in for Microsoft.Datasync.Client.SQLiteStore (not served): a SQLite call failed.
namespace Microsoft.Datasync.Client.SQLiteStore;

public class SQLiteException : Exception
{
    public SQLiteException(int sqliteErrorCode, string sqliteMessage, string? sql = null)
        : base(sql == null ? sqliteMessage : $"{sqliteMessage} (SQL: {sql})")
    {
        SqliteErrorCode = sqliteErrorCode;
        SqliteMessage = sqliteMessage;
    }

    /// <summary>
    /// The SQLite result code, e.g. 1 for SQLITE_ERROR or 19 for a constraint.
    /// </summary>
    public int SqliteErrorCode { get; }

    /// <summary>
    /// SQLite's own message, e.g. "no such table: x".
    /// </summary>
    public string SqliteMessage { get; }
}

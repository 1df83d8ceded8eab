/*
 * Minimal SQLite access: parameterized queries that return JSON rows, and table definitions given
 * as JSON.
 */
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync;

public interface IGenericSqlite
{
    Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sqlStatement, IDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default);

    void DefineTable(string tableName, JObject definition);
}

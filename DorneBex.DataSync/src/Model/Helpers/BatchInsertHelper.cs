/*
 * Writes many rows to the offline operations queue in as few database round trips as possible.
 * ToOperation builds one queue row, and BatchUpsertOperations builds rows for items not already
 * queued. BatchInsertOperations turns the rows into multi-row parameterized INSERT OR IGNORE
 * statements. Split and ValidateParameterCount size these statements so each stays under a fixed
 * parameter budget. All statements for one call run inside a single savepoint, so a failure rolls
 * back every chunk.
 */
using System.Collections.Immutable;
using System.Text;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model.Helpers;

/// <summary>
/// Helpers in order to write many entities in one trip to the database.
/// Works around the limitation that 'upsert' operations cannot be inserted in parameterized obejcts
/// and also LINQ-to-SQL not working on this version of the driver.
/// </summary>
internal static class BatchInsertHelper
{
    /// <summary>
    /// Name of the queue table used when building the INSERT and lookup statements below.
    /// </summary>
    public const string OperationsTableName = "__operations";

    /// <summary>
    /// Splits a sequence into chunks of maximum length.
    /// </summary>
    /// <typeparam name="T">The type of elements in the sequence.</typeparam>
    /// <param name="source">The sequence, for example an <see cref="ImmutableArray{T}">ImmutableArray</see> or a
    /// <see cref="ReadOnlyMemory{T}">ReadOnlyMemory</see></param>
    /// <param name="maxLength">Maximum length of the chunks, must be greater than 0</param>
    public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> source, int maxLength)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (maxLength <= 0) throw new ArgumentOutOfRangeException(nameof(maxLength));
        using var enumerator = source.GetEnumerator();
        var values = new List<T>(maxLength);
        while (enumerator.MoveNext())
        {
            values.Add(enumerator.Current);
            if (values.Count == maxLength)
            {
                // A new list is allocated rather than cleared, because the caller may still hold
                // the chunk just yielded.
                yield return values;
                values = new List<T>(maxLength);
            }
        }
        // Emits the trailing partial chunk: 5 items with maxLength 2 give chunks of 2, 2 and 1. An
        // empty source yields nothing.
        if (values.Count > 0) yield return values;
    }

    internal static async Task BatchUpsertOperations<T>(this DataStorage dataStore, string tableName, IReadOnlyCollection<T> dataObjects)
        where T : UintaObject
    {
        var store = dataStore.Store;

        var maxSequenceJson = await store.ExecuteQueryAsync(tableName, "select max(sequence) from __operations");
        var maxSequenceVal = maxSequenceJson.FirstOrDefault()?.Value<int?>("max(sequence)") ?? 0;

        //it doesn't seem profitable to figure out which items are parsed via the "update" so just requeing everything
        // and that will quickly exit when it sees the item exists in the operations queue.
        var alreadyAddedJson = await store.ExecuteQueryAsync(tableName, $"select itemId from {OperationsTableName} where tableName = @tableName",
            new Dictionary<string, object> { { "@tableName", tableName } });
        // Item ids that already have a queued operation for this table, used to skip duplicates
        // below.
        var alreadyAdded = alreadyAddedJson.Select(j => j.Value<string>("itemId")).ToHashSet();

        var newOperations = new List<JObject>();

        foreach (var item in dataObjects)
        {
            // An item is skipped only when the client reports pending operations and its id is
            // already queued. When DataSyncClient is null, the lifted comparison null > 0 is
            // false, so every item is queued.
            if (dataStore.DataSyncClient?.PendingOperations > 0 && alreadyAdded.Contains(item.Id))
            {
                dataStore.Logger.LogDebug("Separate update not required because {TableName} {ItemId} already exists in operations queue", tableName, item.Id);
            }
            else
            {
                newOperations.Add(ToOperation(TableOperationKind.Update, TableOperationState.Pending, tableName, item.Id, ++maxSequenceVal));
            }
        }

        if (newOperations.Count > 0)
        {
            await store.BatchInsertOperations(tableName, newOperations);
        }
    }

    public static async Task BatchInsertOperations(this OfflineSQLiteStore store,
        string tableName,
        IEnumerable<JObject> toInsert)
    {
        var items = toInsert.ToList();
        // The column list comes from the first row, so every row must carry the same property
        // names. An empty input makes First throw before the savepoint is opened.
        var columns = items.First().Properties().ToArray();
        // The savepoint groups all chunk inserts, so either all of them persist or none do.
        await store.ExecuteQueryAsync(tableName, "SAVEPOINT BatchInsertOperations");
        try
        {
            // sqlite param length is max 999 so break up into chunks
            var parametersCount = columns.Length;
            // Column names are bracket-quoted. With OR IGNORE, a row that violates a constraint is
            // silently skipped instead of failing the batch.
            var sqlBase = $"INSERT OR IGNORE INTO {OperationsTableName} ({string.Join(", ", columns.Select(c => c.Name).Select(s => '[' + s + ']'))}) VALUES ";
            // Rows per statement come from the column count: the eight ToOperation columns give
            // 800 / 8 = 100 rows and 800 parameters per statement.
            var pagingLength = ValidateParameterCount(parametersCount);
            var commands = items.Split<JObject>(pagingLength);
            foreach (var batch in commands)
            {
                var sql = new StringBuilder(sqlBase);
                var parameters = new Dictionary<string, object>();
                foreach (var item in batch)
                {
                    AppendInsertValuesSql(sql, parameters, columns, item);
                    // Each row tuple is followed by a comma, and the final one is trimmed before
                    // execution.
                    sql.Append(",");
                }

                if (parameters.Any())
                {
                    sql.Remove(sql.Length - 1, 1);

                    // Parameter names restart at @p0 for each chunk, because every chunk gets a
                    // new dictionary.
                    await store.ExecuteQueryAsync(tableName, sql.ToString(), parameters);
                }
            }

            await store.ExecuteQueryAsync(tableName, "RELEASE BatchInsertOperations");
        }
        catch
        {
            // ROLLBACK TO undoes the work but leaves the savepoint open, so RELEASE is still
            // needed to close it before the original exception is rethrown.
            await store.ExecuteQueryAsync(tableName, "ROLLBACK TO BatchInsertOperations");
            await store.ExecuteQueryAsync(tableName, "RELEASE BatchInsertOperations");
            throw;
        }
    }

    /// <summary>
    /// Builds one queue row with a fresh GUID id in "N" format (32 hex digits, no hyphens), a null
    /// item payload and a fixed version of 1. Kind and state are stored as their integer values.
    /// </summary>
    public static JObject ToOperation(TableOperationKind kind, TableOperationState state, string tableName, string itemId, int sequence)
    {
        const int version = 1;

        return new JObject
        {
            { "id", Guid.NewGuid().ToString("N") },
            { "kind", (int) kind },
            { "state", (int) state },
            { "tableName", tableName },
            { "itemId", itemId },
            { "item", null },
            { "sequence", sequence },
            { "version", version }
        };
    }

    /// <summary>
    /// Returns how many rows fit in the 800-parameter budget. For example, 801 columns give 800 /
    /// 801 = 0, which throws.
    /// </summary>
    private static int ValidateParameterCount(int parametersCount)
    {
        const int maxLength = 800;

        var pagingLength = maxLength / parametersCount;
        if (pagingLength == 0)
        {
            throw new InvalidOperationException($"The number of fields per entity in an upsert operation is limited to {maxLength}.");
        }

        return pagingLength;
    }

    private static void AppendInsertValuesSql(StringBuilder sql, Dictionary<string, object> parameters, IEnumerable<JProperty> columns, JObject item)
    {
        sql.Append("(");
        var i = 0;
        foreach (var prop in columns)
        {
            if (i > 0) sql.Append(",");
            sql.Append(AddParameter(item, parameters, prop));
            i++;
        }
        sql.Append(")");
    }

    private static string AddParameter(JObject item, Dictionary<string, object> parameters, JProperty column)
    {
        // The value is looked up case-insensitively and bound as its ToString text, so numeric
        // fields such as sequence are passed as strings.
        var value = item.GetValue(column.Name, StringComparison.OrdinalIgnoreCase);
        return CreateParameter(parameters, value.ToString());
    }

    private static string CreateParameter(Dictionary<string, object> parameters, object? value)
    {
        const string prefix = "@p";
        // Names come from the current dictionary size, giving @p0, @p1 and so on, unique within
        // one statement.
        string pName = prefix + parameters.Count;
        parameters[pName] = value;
        return pName;
    }
}

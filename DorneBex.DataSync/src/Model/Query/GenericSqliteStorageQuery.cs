/*
 * Builds parameterised SQLite queries over stored entity and record tables, runs them and turns
 * the rows into template data or records. SQL text goes into a StringBuilder while the values go
 * into a parameter dictionary. For record searches, each candidate table gets its own SELECT.
 * AppendFilters runs the context-record, search-string, trait and subsection filters in that
 * order. Each filter helper gets a flag saying whether WHERE has already been written, and
 * AddFilterGroupWhereClause decides from that flag whether to open the WHERE, open an AND group or
 * join terms inside the open group.
 */
using System.Text;

using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.Logic;
using DorneBex.DataSync.Model.TraitValueTypes;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model.Query;

internal static class GenericSqliteStorageQuery
{
    /// <summary>
    /// Returns template data rows from the shared entity table. It returns an empty list when there
    /// are no connections or no entity table. Every filter is a json_extract comparison against the
    /// JSON entity column, ANDed onto the fixed type condition. Rows whose entity can't be read are
    /// dropped, and the rest go through the storage cache.
    /// </summary>
    public static async Task<IReadOnlyCollection<TemplateData>> SearchTemplateData(this GenericSqliteDataStorage storage, TemplateDataQuery query, CancellationToken? token)
    {
        if (storage.Connections == null)
        {
            storage.Logger.LogWarning("Storage is not available to retrieve template data");
            return [];
        }

        if (!storage.HasEntityTable)
            return [];

        var parameters = new Dictionary<string, object>();
        var sql = new StringBuilder("SELECT * FROM uinta__entity ");

        // The parenthesis opened here is closed by the final Append(')'), so every optional filter
        // below lands inside it.
        sql.AppendLine($" WHERE (type = {(int)UintaDataType.TemplateData}");

        // Starting this flag as true tells AddFilterGroupWhereClause that WHERE already exists.
        // Its first call therefore writes "\nAND (" instead of a second WHERE.
        var indentedLogic = true;
        var isFilterGroupStared = false;

        if (query.Index != null)
        {
            (indentedLogic, isFilterGroupStared) = AddFilterGroupWhereClause(sql, indentedLogic, false);
            sql.Append(" json_extract(entity, '$.index') = @index");
            parameters["@index"] = query.Index.Value;

            if (isFilterGroupStared)
                sql.AppendLine(")");
        }

        if (query.Limit != null) throw new NotImplementedException();

        if (query.MetaDataContains != null)
        {
            (indentedLogic, isFilterGroupStared) = AddFilterGroupWhereClause(sql, indentedLogic, true);
            sql.Append(" entity like @meta");
            // The value is wrapped in % so LIKE matches it anywhere in the serialized entity text,
            // for example MetaDataContains "abc" becomes "%abc%".
            parameters["@meta"] = $"%{query.MetaDataContains}%";
        }

        if (query.OrderBy != null) throw new NotImplementedException();

        if (query.RecordTypeId != null)
        {
            (indentedLogic, isFilterGroupStared) = AddFilterGroupWhereClause(sql, indentedLogic, true);
            sql.Append(" json_extract(entity, '$.recordTypeId') = @recordType");
            parameters["@recordType"] = query.RecordTypeId;
        }
        if (query.ReservedName != null)
        {
            (indentedLogic, isFilterGroupStared) = AddFilterGroupWhereClause(sql, indentedLogic, true);
            sql.Append(" json_extract(entity, '$.reservedName') = @reserved");
            parameters["@reserved"] = query.ReservedName;
        }
        if (query.TraitId != null)
        {
            (indentedLogic, isFilterGroupStared) = AddFilterGroupWhereClause(sql, indentedLogic, true);
            sql.Append(" json_extract(entity, '$.traitId') = @trait");
            parameters["@trait"] = query.TraitId;
        }
        if (query.Type != null)
        {
            (indentedLogic, isFilterGroupStared) = AddFilterGroupWhereClause(sql, indentedLogic, true);
            sql.Append(" json_extract(entity, '$.type') = @type");
            parameters["@type"] = (int)query.Type;
        }

        // The first flag is never reset, so this always closes the parenthesis opened after "type
        // =". With Index and MetaDataContains set, the text ends "WHERE (type = N ... AND (
        // json_extract(...) = @index) AND  entity like @meta)".
        if (indentedLogic || isFilterGroupStared)
            sql.Append(')');

        var result = await storage.ExecuteQuery(sql.ToString(), parameters);

        var results = new List<TemplateData>();
        foreach (var jentity in result)
        {
            TemplateDataEntity? entity;
            var jToken = jentity["entity"];
            // Sometimes entity will be encoded and we need to account for that
            if (jToken?.Type == JTokenType.String)
            {
                entity = JsonConvert.DeserializeObject<TemplateDataEntity>(jToken.ToString(), JsonSerializeHelper.MetaDataSerializerSettings);
            }
            else
            {
                entity = jToken?.ToObject<TemplateDataEntity>();
            }

            // GetOrCreate from the cache is used instead of building a new TemplateData, so the
            // same entity maps to what the cache already holds.
            if (entity != null)
                results.Add(await storage.Cache.GetOrCreate<TemplateData>(entity, storage));
        }

        return results;
    }

    /// <summary>
    /// Searches each known record table in turn and appends converted rows to one list. When
    /// CountOnly is set it instead adds up per-table counts into QueryMetaData. A table is skipped,
    /// not failed, when its filters can't apply to it.
    /// </summary>
    public static async Task<IReadOnlyList<Record>> SearchRecords(this GenericSqliteDataStorage storage, RecordQuery queryData, CancellationToken? token)
    {
        var records = new List<Record>();
        var recordTables = storage.RecordTables;
        var logger = storage.Logger;

        var recordTypeFilters = queryData.RecordTypeFilters;
        // Requested record type ids are replaced by the ids of their leaf record types, because
        // the table keys are compared against these ids. For example, a parent type with two leaf
        // subtypes becomes those two ids. Ids that don't resolve add nothing, and Distinct removes
        // leaves shared by several requested types. An empty result means no table restriction,
        // because of the Length > 0 test below.
        if (recordTypeFilters != null)
        {
            var leafRecordTypeIds = new List<string>();

            foreach (var recordTypeId in recordTypeFilters)
            {
                var recordType = await storage.LookupAsync<RecordType>(recordTypeId);
                if (recordType != null)
                {
                    var leafRecordTypes = await storage.GetLeafRecordTypes(recordType);
                    leafRecordTypeIds.AddRange(leafRecordTypes.Select(l => l.Id));
                }
            }
            recordTypeFilters = leafRecordTypeIds.Distinct().ToArray();
        }

        foreach (var table in recordTables)
        {
            token?.ThrowIfCancellationRequested();

            // Only tables that currently exist in the database are queried.
            if (storage.AllTables?.ContainsKey(table.Key) != true) continue;

            if (recordTypeFilters is { Length: > 0 } && !recordTypeFilters.Contains(table.Key))
                continue;

            logger.LogDebug($"Searching table: {table.Key}");

            var sql = new StringBuilder();

            var recordViewTableName = table.Key;
            var extendedRecordViewTableName = IdConventions.GetExtendedRecordViewTableName(table.Value.RecordType);
            var hasExtendedData = false;
            // The extended view is queried instead of the base table when it exists.
            // hasExtendedData then gates the name-search and subsection filters, which need
            // columns only that view has.
            if (storage.AllViews?.Contains(extendedRecordViewTableName) == true)
            {
                recordViewTableName = IdConventions.GetExtendedRecordViewTableName(table.Value.RecordType);
                hasExtendedData = true;
            }

            // The oid is returned as uinta_id alongside the row columns.
            sql.AppendLine(queryData.QueryMetaData?.CountOnly == true
                ? $"select count(*) from [{recordViewTableName}] "
                : $"select oid as 'uinta_id',* from [{recordViewTableName}] ");

            var parameters = new Dictionary<string, object>();

            // A false result means this table cannot match the query, for example it has no link
            // column or no column for a trait filter. The table is skipped.
            if (!await AppendFilters(storage, queryData, table.Value, sql, parameters, hasExtendedData))
            {
                logger.LogWarning($"Failed to query {table.Key}");
                continue;
            }

            if (queryData.Descending)
                logger.LogError("SORT ORDER NOT IMPLEMENTED");

            if (queryData.SortOption != null)
                logger.LogError("SORT OPTION NOT IMPLEMENTED");

            // The same LIMIT goes on each table's query. The overall cap across tables is applied
            // by the count check in the row loop.
            if (queryData.Limit != null)
                sql.AppendLine($" LIMIT {queryData.Limit}");

            var result = await storage.ExecuteQuery(sql.ToString(), parameters, table: "sqlite_master");

            if (queryData.QueryMetaData?.CountOnly == true)
            {
                // Counts from every table accumulate into the same QueryMetaData. The ??= starts a
                // null Count at zero, and no records are built in this mode.
                var count = result[0]["count(*)"]!.Value<long>();
                queryData.QueryMetaData.Count ??= 0;
                queryData.QueryMetaData.Count += count;
                continue;
            }

            // Column order gives the traits ConvertToRecord uses to map row values.
            var traits = table.Value.Columns.Select(t => t.RecordTypeTrait).ToList();

            logger.LogDebug($"Found {result.Count} {table.Key} results");
            foreach (var row in result)
            {
                var record = await storage.ConvertToRecord(row, table.Value.RecordType, traits);
                records.Add(record);
                // The limit applies to the running total across all tables searched so far. With a
                // null Limit the lifted comparison is false, so the loop never stops early.
                if (records.Count >= queryData.Limit)
                {
                    logger.LogDebug("Record search limit hit");
                    return records;
                }
            }

            logger.LogDebug($"Converted {records.Count} {table.Key} rows to records");
        }

        return records;
    }

    /// <summary>
    /// Appends every WHERE condition for one table. It returns false when this table can't satisfy
    /// the query, which makes the caller skip the table without failing the search. Filters it
    /// can't build throw instead.
    /// </summary>
    private static async Task<bool> AppendFilters(GenericSqliteDataStorage storage, RecordQuery queryData, GenericSqliteDataStorage.TableInfo table, StringBuilder sql, Dictionary<string, object> parameters, bool hasExtendedData)
    {
        var logger = storage.Logger;

        // The context-record or search-string filter, whichever runs first, starts the WHERE
        // clause here. Later filters receive this flag and build on the WHERE it opened.
        var isWhereStarted = false;
        if (queryData.RecordId != null)
        {
            if (!await AddContextRecordFilter(storage, queryData, table, sql, logger, isWhereStarted))
                return false;

            isWhereStarted = true;
        }

        if (!string.IsNullOrEmpty(queryData.SearchString))
        {
            AddSearchStringFilters(storage, queryData, table, sql, isWhereStarted, parameters, hasExtendedData);
            isWhereStarted = true;
        }

        if (queryData.TraitFilters is { Length: > 0 })
        {
            if (!await AddTraitFilters(storage, queryData.TraitFilters, table, sql, isWhereStarted, parameters))
                return false;
        }

        if (queryData.SubsectionParentId != null)
        {
            // subsectionParentId exists only on the extended view, so a query on the base table is
            // skipped rather than run with an unknown column.
            if (!hasExtendedData)
            {
                logger.LogWarning($"No extended table for '{table.RecordType.Id}' exists so subsection information will not exist");
                return false;
            }

            // AddWhereClause looks for existing WHERE text itself, so this condition is ANDed onto
            // any groups written by the earlier filters.
            sql.AddWhereClause("subsectionParentId = @sp ");
            parameters["@sp"] = queryData.SubsectionParentId;
        }

        if (queryData.EndDate != null || queryData.StartDate != null)
        {
            throw new NotImplementedException();
        }

        if (queryData.ExcludeSubsections == true)
            logger.LogError("EXCLUDE SUBSECTIONS NOT IMPLEMENTED");

        if (queryData.HasCustomStyle != null)
        {
            throw new NotImplementedException();
        }

        if (queryData.UserFilters is { Length: > 0 })
        {
            throw new NotImplementedException();
        }

        if (queryData.MetaDataKeys != null)
        {
            throw new NotImplementedException();
        }

        return true;
    }

    /// <summary>
    /// Writes one parenthesised group of trait conditions. Each filter adds a column comparison,
    /// joined by AND or by OR when the filter's ChainLogic is Or. Filters for record types this
    /// table doesn't descend from are ignored. Returns false when a needed column is missing, so
    /// the caller skips the table.
    /// </summary>
    private static async Task<bool> AddTraitFilters(GenericSqliteDataStorage storage, TraitFilter[] filters, GenericSqliteDataStorage.TableInfo table, StringBuilder sql, bool isWhereStarted, Dictionary<string, object> parameters)
    {
        var isFilterGroupStared = false;
        foreach (var filter in filters)
        {
            if (filter.RecordTypeId != null && filter.RecordTypeId != table.RecordType.Id)
            {
                if (!await storage.IsDescendent(table.RecordType, filter.RecordTypeId))
                    continue;
            }

            if (filter.TraitDataType == DataType.GeoSpatial)
            {
                storage.Logger.LogWarning("TODO geospatial query");
                if (filter.MetaData?.TryGetValue(nameof(GeoSpatialQuery), out var vpQuery) == true && !string.IsNullOrEmpty(vpQuery))
                {
                    var viewport = GeoSpatialQuery.Deserialize(vpQuery);
                    storage.Logger.LogError("VIEW PORT FILTERING NOT IMPLEMENTED");
                }

                // A geospatial filter on a table with no geospatial column can't match, so the
                // whole table is skipped.
                if (table.Columns.All(t => t.Trait.DataType != DataType.GeoSpatial))
                {
                    storage.Logger.LogDebug($"table {table.RecordType.Id} does not have geospatial data");
                    return false;
                }

                // A geospatial filter with no trait becomes one "is not null or empty" test per
                // geospatial column. Filters after this one in the array are still applied after
                // that expansion.
                if (filter.TraitId == null)
                {
                    // Each copy keeps the filter's other settings and only swaps in one column's
                    // trait id and the not-null-or-empty test.
                    var geoFilters = table.Columns.Where(t => t.Trait.DataType == DataType.GeoSpatial).Select(g => filter with
                    {
                        TraitId = g.Trait.Id,
                        Comparison = Comparison.IsNotNullOrEmpty
                    }).ToArray();
                    // The recursive call opens and closes its own group. Setting the flag
                    // afterwards makes the next filter open a new AND group after it instead of a
                    // WHERE.
                    await AddTraitFilters(storage, geoFilters, table, sql, isWhereStarted, parameters);
                    isWhereStarted = true;
                    continue;
                }
            }

            if (filter.TraitId == null)
            {
                throw new NotImplementedException("TODO handle generic data type filters?");
            }

            (isWhereStarted, isFilterGroupStared) = AddFilterGroupWhereClause(sql, isWhereStarted, isFilterGroupStared, isFilterGroupStared && filter.ChainLogic == LogicOperator.Or ? "OR" : "AND");

            object? value = filter.Value;
            // The key comes from the current parameter count, so keys stay unique across all
            // filters of this query. With two parameters already added, this key is @tf2.
            var valueKey = $"@tf{parameters.Count}";

            if (filter.TraitDataType == DataType.String)
            {
                switch (filter.Comparison)
                {
                    case Comparison.Equal:
                    case Comparison.NotEqual:
                        parameters.Add(valueKey, value!);
                        value = valueKey;
                        break;
                    case Comparison.Contains:
                    case Comparison.DoesNotContain:
                        parameters.Add(valueKey, $"%{value}%");
                        value = valueKey;
                        break;
                    // The IsNotNullOrEmpty comparison needs no bound value. No parameter is added
                    // here, and the Remove further down then finds nothing.
                    case Comparison.IsNullOrEmpty:
                        throw new NotImplementedException();
                    case Comparison.IsNotNullOrEmpty:
                        value = string.Empty;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else if (filter.Comparison is Comparison.Contains or Comparison.DoesNotContain && filter.IsDisplayValue != false)
            {
                parameters.Add(valueKey, $"%{value}%");
                value = valueKey;
            }
            else
            {
                parameters.Add(valueKey, value!);
                value = valueKey;
            }

            // The column is looked up by trait id. If it's missing, the query can't reference it,
            // so the table is rejected.
            var column = table.Columns.FirstOrDefault(c => c.Trait.Id == filter.TraitId);

            if (column == null)
            {
                storage.Logger.LogWarning($"Failed to find column {filter.TraitId} on table {table.RecordType.Id}");
                return false;
            }

            var isJArrayQuery = false;
            var columnName = "[" + column.Column.Name + "]";

            // List columns hold JSON arrays, so value comparisons move into an EXISTS over
            // json_each. Replacing the column name with "where array_value.value" makes the
            // comparison below finish the subquery, for example "EXISTS (SELECT 1 FROM
            // json_each([tags]) as array_value where array_value.value = @tf0)". Null and empty
            // tests still apply to the whole column.
            if (column.Trait.IsListTrait() || column.Column.Type.Contains("_JARRAY"))
            {
                if (filter.Comparison is not (Comparison.IsNullOrEmpty or Comparison.IsNotNullOrEmpty))
                {
                    isJArrayQuery = true;
                    sql.AppendLine($" EXISTS (SELECT 1 FROM json_each({columnName}) as array_value ");
                    columnName = "where array_value.value";
                }
            }

            if (filter.Comparison is Comparison.IsNotNullOrEmpty or Comparison.IsNullOrEmpty)
            {
                sql.Append($"{columnName} {filter.Comparison.ToSqlComparison()}");
                // These comparisons write no value into the SQL, so any parameter bound above for
                // them is dropped to keep unused parameters out of the dictionary.
                parameters.Remove(valueKey);
            }
            else
            {
                sql.Append($"{columnName} {filter.Comparison.ToSqlComparison()} {value}");
            }

            if (filter.NestedFilters?.Count > 0)
            {
                // Nested filters open their own "AND (...)" group right after this comparison. For
                // a list column that group sits inside the EXISTS, before the closing parenthesis
                // below.
                await AddTraitFilters(storage, [.. filter.NestedFilters], table, sql, isWhereStarted, parameters);
            }

            if (isJArrayQuery)
            {
                sql.Append(')');
            }
        }

        // Closes the group opened by the first filter that produced a condition.
        if (isFilterGroupStared)
            sql.AppendLine(")");

        return true;
    }

    /// <summary>
    /// Adds the free-text search. With name search and an extended view, it compares the name
    /// column exactly against $name, and also the [name:1] column when the table has a name column.
    /// Otherwise it ORs a LIKE '%text%' test over every column in one group.
    /// </summary>
    private static void AddSearchStringFilters(GenericSqliteDataStorage storage, RecordQuery queryData, GenericSqliteDataStorage.TableInfo table, StringBuilder sql, bool isWhereStarted, Dictionary<string, object> parameters, bool hasExtendedData)
    {
        if (queryData.RecordNameSearch && hasExtendedData)
        {
            var nameColumn = "name";
            var columnExists = table.Columns.Any(c => c.Column.Name == nameColumn);

            sql.AddWhereClause(columnExists
                ? $"({nameColumn} = $name OR [{nameColumn}:1] = $name)"
                : $"{nameColumn} = $name");

            parameters.Add("$name", queryData.SearchString!);
            return;
        }

        var isFilterGroupStared = false;

        foreach (var column in table.Columns)
        {
            (isWhereStarted, isFilterGroupStared) = AddFilterGroupWhereClause(sql, isWhereStarted, isFilterGroupStared, isFilterGroupStared ? "OR" : "AND");

            // parameters.Count is read before the Add on the next line, so both lines produce the
            // same key, for example @s0 and then @s1 for the next column.
            sql.Append($"[{column.Column.Name}] LIKE @s{parameters.Count}");

            parameters.Add($"@s{parameters.Count}", '%' + queryData.SearchString + '%');
        }

        // Closes the group opened for the first column by AddFilterGroupWhereClause.
        sql.Append(')');
    }

    /// <summary>
    /// Limits rows to those that link to the record given by RecordId. Each link column whose
    /// related record type the origin record descends from gets an equality test against that
    /// record's row id, and the tests are ORed in one group. Returns false when the record is
    /// missing or no column can link to it, so the table is skipped.
    /// </summary>
    private static async Task<bool> AddContextRecordFilter(GenericSqliteDataStorage storage, RecordQuery queryData, GenericSqliteDataStorage.TableInfo table, StringBuilder sql, ILogger logger, bool isWhereStarted)
    {
        var originRecord = await storage.LookupAsync<Record>(queryData.RecordId!);

        if (originRecord == null)
        {
            logger.LogWarning("Failed to find target record to search for links");
            return false;
        }

        if (table.Columns.All(t => t.Trait.DataType != DataType.Link))
        {
            logger.LogDebug($"{table.RecordType.Name} does not have any links");
            return false;
        }

        var isFilterGroupStared = false;
        var foundRelationshipColumn = false;

        foreach (var column in table.Columns.Where(t => t.Trait.DataType == DataType.Link))
        {
            // The record type's own trait setting takes precedence over the trait's default
            // related type.
            var relatedRecordTypeId = column.RecordTypeTrait.RelatedRecordTypeId ?? column.Trait.RelatedRecordTypeId;
            if (relatedRecordTypeId == null)
            {
                logger.LogWarning($"Unable to determine related record type for {table.RecordType.Id}:{column.Column.Name}");
                continue;
            }
            if (await storage.IsDescendent(originRecord, relatedRecordTypeId))
            {
                foundRelationshipColumn = true;

                (isWhereStarted, isFilterGroupStared) = AddFilterGroupWhereClause(sql, isWhereStarted, isFilterGroupStared, isFilterGroupStared ? "OR" : "AND");

                // The row id goes straight into the SQL text instead of being bound as a
                // parameter.
                var rowId = IdConventions.GetRowIdFromRecord(originRecord);

                if (column.Trait.IsListTrait())
                {
                    // List link columns are matched either as a single stored value or as an
                    // element of a JSON array.
                    sql.Append($"[{column.Column.Name}] = {rowId} OR EXISTS( SELECT 1 FROM json_each([{column.Column.Name}]) WHERE value = {rowId}) ");
                }
                else
                {
                    sql.Append($"[{column.Column.Name}] = {rowId}");
                }

            }
        }

        if (!foundRelationshipColumn)
        {
            logger.LogDebug($"{table.RecordType.Name} does not have any links to {originRecord.RecordType.Name}");
            return false;
        }

        // Closes the group opened by the first matching column. This point is reached only when at
        // least one column matched.
        sql.Append(')');

        return true;
    }

    /// <summary>
    /// Writes the connector before the next condition and returns the updated flags. With no WHERE
    /// yet it writes " WHERE (" and marks both the WHERE and a group as open. With a WHERE but no
    /// group it writes a newline, logic and " (" to open a group. Inside an open group it writes
    /// only the logic word. Callers must close any group they opened with ")".
    /// </summary>
    private static (bool isWhereStarted, bool isFilterGroupStared) AddFilterGroupWhereClause(StringBuilder sql, bool isWhereStarted, bool isFilterGroupStarted, string? logic = null)
    {
        // A null logic means AND once a WHERE exists. The OR default is never written, because
        // that case emits WHERE instead.
        logic ??= isWhereStarted ? "AND" : "OR";

        switch (isWhereStarted)
        {
            case false:
                isFilterGroupStarted = isWhereStarted = true;
                sql.Append(" WHERE (");
                break;
            case true when !isFilterGroupStarted:
                sql.Append($"\n{logic} (");
                isFilterGroupStarted = true;
                break;
            default:
                sql.Append($" {logic} ");
                break;
        }

        return (isWhereStarted, isFilterGroupStarted);
    }

    /// <summary>
    /// Appends one condition, starting the WHERE clause if the builder has no WHERE text yet. The
    /// enum value is written by name, for example "And", which SQLite accepts because keywords
    /// ignore case.
    /// </summary>
    private static void AddWhereClause(this StringBuilder sql, string whereSql, LogicOperator logic = LogicOperator.And)
    {
        var hasWhere = sql.Contains("WHERE");
        sql.AppendLine(!hasWhere ? $" WHERE {whereSql}" : $" {logic} {whereSql}");
    }

    /// <summary>
    /// Plain ordinal substring search over the builder's characters, used because StringBuilder has
    /// no Contains of its own. An empty substring always matches. Each start position is checked
    /// character by character until a mismatch.
    /// </summary>
    private static bool Contains(this StringBuilder sb, string substring)
    {
        if (substring.Length == 0)
            return true;

        for (var i = 0; i <= sb.Length - substring.Length; i++)
        {
            var j = 0;

            for (; j < substring.Length; j++)
            {
                if (sb[i + j] != substring[j]) break;
            }

            if (j == substring.Length)
                return true;
        }

        return false;
    }

}

/// <summary>
/// Viewport bounds exchanged as JSON text in a trait filter's metadata under the key
/// "GeoSpatialQuery". Null bounds are left out of the serialized text.
/// </summary>
public struct GeoSpatialQuery
{
    public const string ViewportFilterValue = "Viewport";

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? MinLatitude { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? MinLongitude { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? MaxLatitude { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public double? MaxLongitude { get; set; }

    public string Serialize()
    {
        return JsonConvert.SerializeObject(this);
    }

    public static GeoSpatialQuery Deserialize(string serializedQuery)
    {
        return JsonConvert.DeserializeObject<GeoSpatialQuery>(serializedQuery);
    }
}

/// <summary>
/// Extra inputs and outputs for a record search. When CountOnly is set, SearchRecords adds each
/// table's row count into Count and returns no records.
/// </summary>
public class QueryMetaData
{
    public long? Count { get; set; }
    public bool CountOnly { get; set; }
    public bool? LimitHit { get; set; }
    public GeoBounds? BoundingBox { get; set; }
    public BoundingBoxQueryOptions? BoundingBoxQueryOptions { get; set; }
}

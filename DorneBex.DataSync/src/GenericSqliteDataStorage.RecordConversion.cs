/*
 * Turns SQLite rows, held as JObjects, into cached Record objects, and creates the extended table
 * and joining view for a record type. EnumerateRecords reads every row of a type's table with oid
 * aliased and passes each row to ConvertToRecord. ConvertToRecord resolves the row id, returns any
 * cached record for it, and otherwise builds a record from the row or as a bare placeholder. It
 * then fills in trait data and a name and swaps the updated copy into Cache.
 * CreateExtendedRecordTable needs Connections to be set, and it registers what it creates in
 * SqlTables and SqlViews.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync;

public partial class GenericSqliteDataStorage : ICachedDataStorage, IDataStorage, Template.ITemplateStorage, ITransactionalStorage, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// The row id is taken from RowIdAlias when that holds an integer. If RowIdAlias is null, the
    /// id comes from the numeric primary-key column, and First throws when there is none. If
    /// RowIdAlias is absent, a case-insensitive "oid" column is used.
    /// </summary>
    internal virtual async Task<Record> ConvertToRecord(JObject row, RecordType recordType, IReadOnlyCollection<RecordTypeTrait> recordTypeTraits)
    {
        long rowId;
        if (row.TryGetValue(RowIdAlias, out var value))
        {
            if (value.Type == JTokenType.Integer)
            {
                rowId = value.ToObject<long>();
            }
            else if (value.Type == JTokenType.Null)
            {
                TraitInfo traitInfo = RecordTables[recordType.Id].Columns.First((TraitInfo f) => f.Column.PrimaryKey && f.Trait.DataType == DataType.Number);
                rowId = row[traitInfo.Column.Name].Value<long>();
            }
            else
            {
                throw new ArgumentException("Unexpected row ID type: " + value.Type);
            }
        }
        else if (row.TryGetValue("oid", StringComparison.OrdinalIgnoreCase, out value))
        {
            rowId = value.ToObject<long>();
        }
        else
        {
            throw new InvalidOperationException("Failed to row ID for record");
        }

        string recordId = IdConventions.GetRecordId(recordType, rowId);
        // On a cache hit the record is returned as it is, so its trait data is not rebuilt from
        // this row.
        Record cachedRecord = Cache.TryGetCacheObject<Record>(recordId);
        if (cachedRecord != null)
        {
            return cachedRecord;
        }

        string name = null;
        Record record;
        // A full RecordEntity is built only when the row has a subsectionParentId key and a
        // non-null localCreated. Any other row gives a placeholder with empty trait data.
        if (row.ContainsKey("subsectionParentId") && row.TryGetValue("localCreated", out var localCreated) && localCreated.Type != JTokenType.Null)
        {
            // A style held as a JSON string is parsed and replaced by an object, so that ToObject
            // can bind it into the entity.
            if (row.TryGetValue("style", out var style) && style.Type == JTokenType.String)
            {
                StyleMetaData styleMetaData = JsonConvert.DeserializeObject<StyleMetaData>(style.ToString());
                row["style"] = JObject.FromObject(styleMetaData);
            }
            RecordEntity recordEntity = row.ToObject<RecordEntity>();
            // The "name:1" and "id:1" columns override the entity's values. A null joined id keeps
            // the existing one.
            if (row.TryGetValue("name:1", out var joinedName))
            {
                recordEntity = recordEntity with { Name = joinedName.Value<string>() };
            }
            if (row.TryGetValue("id:1", out var joinedId))
            {
                recordEntity = recordEntity with { Id = joinedId.Value<string>() ?? recordEntity.Id };
            }
            record = new Record(recordEntity, recordType, this);
            name = recordEntity.Name;
        }
        else
        {
            record = new Record(recordId, recordType, new Dictionary<RecordTypeTrait, TraitDataBase>(), null, recordId, null, null) { Storage = this };
        }

        // The record is tracked before its trait data is converted, so the cache holds it during
        // that step.
        Cache.TrackDomainObject(record, this);
        Dictionary<RecordTypeTrait, TraitDataBase> cachedTraitData = await ConvertRowToTraitDataDictionary(row, recordType, recordTypeTraits, recordId);
        // The name fallbacks apply in order. First the label traits' string values are joined with
        // spaces. Next comes a non-empty string trait named "name". Last comes the type name and
        // row id, e.g. "Task 42". The last two fallbacks run only while name is null, so an entity
        // name of "" stays "".
        if (string.IsNullOrEmpty(name))
        {
            List<KeyValuePair<RecordTypeTrait, TraitDataBase>> labels = cachedTraitData.Where((KeyValuePair<RecordTypeTrait, TraitDataBase> t) => t.Key.IsLabel).ToList();
            if (labels.Count > 0 && name == null)
            {
                name = string.Join(" ", labels.SelectMany((KeyValuePair<RecordTypeTrait, TraitDataBase> l) => l.Value.AsStringValues()));
            }
            if (name == null)
            {
                foreach (KeyValuePair<RecordTypeTrait, TraitDataBase> item in cachedTraitData)
                {
                    if (item.Key.Trait.Name == "name" && item.Value is StringTraitData { Value: not null and not "" } stringTraitData)
                    {
                        name = stringTraitData.Value;
                        break;
                    }
                }
            }
            if (name == null)
            {
                name = $"{recordType.Name} {rowId}";
            }
        }

        // Record is updated with a with expression, so the old instance is untracked and the new
        // copy is tracked in its place.
        Cache.TryRemove(record.ToKey(), record, false);
        record = record with { Name = name, CachedTraitData = cachedTraitData };
        Cache.TrackDomainObject(record, this);
        EnsureRecordTraitDataCached(record);
        return record;
    }

    private async Task CreateExtendedRecordTable(RecordType recordType, string extendedTableName)
    {
        // Closing brackets are doubled so the identifier stays inside [...]. A null identifier
        // gives null.
        static string Quote(string identifier) => identifier?.Replace("]", "]]");

        if (Connections == null)
        {
            throw new InvalidOperationException("DB Connection");
        }
        JObject fields = DefineExtendedRecordTable(extendedTableName);
        // The extended table's oid references the numeric primary-key column, or "oid" when there
        // is none.
        string primaryKeyColumn = RecordTables[recordType.Id].Columns.FirstOrDefault((TraitInfo c) => c.Column.PrimaryKey && c.Trait.DataType == DataType.Number)?.Column.Name ?? "oid";
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append($"CREATE TABLE IF NOT EXISTS [{Quote(extendedTableName)}] ([oid] INTEGER PRIMARY KEY REFERENCES [{Quote(recordType.Id)}]({primaryKeyColumn}) ON DELETE CASCADE");
        foreach (KeyValuePair<string, JToken> item in fields)
        {
            // oid is already declared as the primary key, and version and traitData get no
            // columns.
            if (!(item.Key == "version" || item.Key == "traitData" || item.Key == "oid"))
            {
                // The SQL type comes from the JSON token type of each defined field. A null value
                // leaves the column without a type.
                stringBuilder.Append($",[{Quote(item.Key)}] {(item.Value == null ? null : SqlHelpers.ToSqlDataType(item.Value.Type))}");
            }
        }
        stringBuilder.AppendLine(");");
        string command = stringBuilder.ToString();
        await Connections.ExecuteAsync(command);

        string viewName = IdConventions.GetExtendedRecordViewTableName(recordType);
        // A LEFT JOIN keeps base rows that have no extended row yet, with their extended columns
        // null.
        command = $"CREATE VIEW [{Quote(viewName)}] AS " + $"SELECT [{Quote(recordType.Id)}].*, [{Quote(extendedTableName)}].* " + $"FROM [{Quote(recordType.Id)}] " + $"LEFT JOIN [{Quote(extendedTableName)}] ON [{Quote(recordType.Id)}].oid = [{Quote(extendedTableName)}].oid;";
        await Connections.ExecuteAsync(command);
        // The new table is registered with an empty column list.
        SqlTables[extendedTableName] = Array.Empty<ColumnInfo>();
        SqlViews.Add(viewName);
    }

    private async IAsyncEnumerable<Record> EnumerateRecords(RecordType recordType)
    {
        string recordTableName = GetRecordTableName(recordType.Id);
        // oid is exposed as RowIdAlias so that ConvertToRecord finds the id on its first lookup.
        IList<JObject> rows = await ExecuteQuery($"select oid as '{RowIdAlias}',* from [{recordTableName?.Replace("]", "]]")}]", null, MasterTable);
        // The traits are fetched once and reused for every row.
        IReadOnlyCollection<RecordTypeTrait> recordTypeTraits = await GetRecordTypeTraits(recordType);
        foreach (JObject row in rows)
        {
            yield return await ConvertToRecord(row, recordType, recordTypeTraits);
        }
    }
}

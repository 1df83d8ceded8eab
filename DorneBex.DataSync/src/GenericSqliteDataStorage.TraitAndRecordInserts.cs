/*
 * Writes schema and record changes into SQLite. Traits and record type traits become entity
 * metadata rows and table columns, and records become table rows. A new record type trait either
 * creates its record type's table, with foreign keys for single-valued links and referenced tables
 * created first, or adds one column through ALTER TABLE. The in-memory table maps and the Cache
 * are updated alongside the SQL. Record inserts choose the rowid from the sequence table, read
 * back last_insert_rowid to derive the record id, and then rename the trait data ids that depend
 * on that record id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Humanizer;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync
{
    /// <summary>
    /// Generic SQLite storage for Uinta schemas.
    /// </summary>
    public partial class GenericSqliteDataStorage : ICachedDataStorage, ITransactionalStorage
    {
        /// <summary>
        /// Builds the trait and column list for one record type by merging the known table columns
        /// with the record type trait entities stored in the entity table. Known columns keep their
        /// ColumnInfo. A trait found only in the entity table gets a new one, placed at its
        /// SortOrder or else at the count of matching entities processed before it.
        /// </summary>
        private async Task<IReadOnlyList<TraitInfo>> FetchRecordTypeTraitInfo(GenericSqliteConnection connection, IReadOnlyList<TraitInfo> tableColumns, RecordType table)
        {
            // Without an entity table there is nothing to merge, so the given columns are returned
            // as they are and a null list is an error.
            if (!HasEntityTable)
            {
                return tableColumns ?? throw new InvalidOperationException("Failed to find record type table columns");
            }
            // Keyed by trait id; ToDictionary throws if tableColumns holds the same trait id
            // twice.
            var traitInfo = tableColumns?.ToDictionary(k => k.Trait.Id) ?? new();

            // Loads the trait entities of every record type, because the owning record type id
            // only becomes readable after the JSON is deserialized.
            var entities = await connection.EntityTable.Where(m => m.EntityType == UintaDataType.RecordTypeTrait).ToListAsync();
            // Fallback column position, advanced only for entities of this table. Example: the
            // first two matching entities without a SortOrder get positions 0 and 1.
            var i = 0;
            foreach (var rawEntity in entities)
            {
                if (rawEntity.EntityJson == null)
                {
                    continue;
                }
                var entity = JsonConvert.DeserializeObject<RecordTypeTraitEntity>(rawEntity.EntityJson, JsonSerializeHelper.MetaDataSerializerSettings);
                if (entity == null || entity.RecordTypeId != table.Id)
                {
                    continue;
                }
                // Going through the cache shares one RecordTypeTrait instance with the rest of
                // storage.
                var rtt = await Cache.GetOrCreate<RecordTypeTrait>(entity, this);
                ColumnInfo column;
                if (!traitInfo.TryGetValue(entity.TraitId, out var info))
                {
                    column = new ColumnInfo(rtt.SortOrder ?? i, IdConventions.ToColumnName(rtt.Trait), rtt.Trait.ToSqliteDataType(), rtt.Required);
                }
                else
                {
                    column = info.Column;
                }
                // The entry is overwritten so that the TraitInfo carries the RecordTypeTrait even
                // when its column came from tableColumns.
                traitInfo[entity.TraitId] = new TraitInfo(rtt.Trait, column, rtt);
                i++;
            }
            return traitInfo.Values.ToList();
        }

        /// <summary>
        /// Gives a trait an unused id and stores its metadata. When a stored trait already has the
        /// candidate id, that trait is reused if TraitCanBeReused allows it; otherwise numbered ids
        /// are tried until one is free or reusable.
        /// </summary>
        private async Task InsertTrait(Trait trait)
        {
            var computedId = IdConventions.GetTraitId(trait);
            var existing = await LookupAsync<Trait>(computedId);

            var attempt = 1;
            string? nextId = null;

            while (existing != null)
            {
                if (TraitCanBeReused(trait, existing))
                {
                    // nextId is null on the first pass, so a match there reuses the computed id
                    // itself.
                    Logger.LogDebug($"Re-using existing trait {nextId ?? computedId}");
                    trait.SetId(nextId ?? computedId);
                    // The instance takes its state from the stored trait and is tracked, and no
                    // new row is written.
                    trait.Update(existing.ToEntity(), this);
                    Cache.TrackDomainObject(trait, this);
                    return;
                }
                else
                {
                    attempt++;

                    // Inserts the attempt number before the data type suffix. Example: with
                    // computed id "a_T", where T is the type string, the second attempt tries
                    // "a_2_T" and the third "a_3_T". Each try starts from computedId, so the
                    // numbers never pile up.
                    nextId = computedId.Replace($"_{trait.ToSqliteDataType()}", $"_{attempt}_{trait.ToSqliteDataType()}");
                    Logger.LogWarning($"Trait id {computedId} already exists");
                    existing = await LookupAsync<Trait>(nextId);
                }
            }

            // Reached only once no stored trait has the chosen id.
            trait.SetId(nextId ?? computedId);

            // A metadata row is written only when the trait carries something beyond its name and
            // type, including an id that no longer begins with the trait name.
            if (trait.MetaData != null || trait.ValueType != null || trait.Description != null || trait.RelatedRecordTypeId != null || !trait.Id.StartsWith(trait.Name))
            {
                // The trait may link to a record type by the id that type had before it was
                // inserted. RecordTables is keyed by current ids, so a miss is resolved through
                // IdBeforeInsert, and First throws if no table has that earlier id.
                if (trait.RelatedRecordTypeId != null && !RecordTables.ContainsKey(trait.RelatedRecordTypeId))
                {
                    // Replace the id with the one that's actually used
                    var table = RecordTables.Values.First(t => t.IdBeforeInsert == trait.RelatedRecordTypeId);
                    var relinkedTrait = trait with { RelatedRecordTypeId = table.RecordType.Id };
                    trait.OnUpdate(relinkedTrait.ToEntity(), this);
                }

                // Written after relinking, so the stored metadata holds the resolved record type
                // id.
                await InsertOrReplaceUintaEntityMetaData(trait);
            }

            Cache.TrackDomainObject(trait, this);
        }

        /// <summary>
        /// Adds a trait to a record type inside one StartOrContinueTransaction call. The table is
        /// created with this trait as its column when SQL has no such table yet; otherwise a single
        /// column is added. The column metadata is written in both cases.
        /// </summary>
        private async Task InsertRecordTypeTrait(RecordTypeTrait recordTypeTrait)
        {
            if (Connections == null)
            {
                throw new InvalidOperationException("Storage not initialized");
            }

            await Connections.StartOrContinueTransaction(async _ =>
            {
                // A null SqlTables counts as a missing table, so the table is created.
                if (SqlTables?.ContainsKey(recordTypeTrait.RecordType.Id) != true)
                {
                    await InsertTable(recordTypeTrait.RecordType, recordTypeTrait);
                }
                else
                {
                    await AlterTableToInsertRecordTypeTrait(recordTypeTrait);
                }

                await InsertColumnMetaData(recordTypeTrait);
            });
        }

        /// <summary>
        /// Adds a column for the record type trait to an existing table. It then appends the
        /// matching TraitInfo to the cached table, at position Columns.Count, so the cached order
        /// matches SQL's, where new columns go last.
        /// </summary>
        protected virtual async Task AlterTableToInsertRecordTypeTrait(RecordTypeTrait recordTypeTrait)
        {
            var tableId = recordTypeTrait.RecordType.Id;

            /*
             * Apparently, it's only possible to add a new column to the end of a table. :(
             */

            var columnSql = await CreateColumnSql(recordTypeTrait);
            /*
             * From: https://www.sqlite.org/lang_altertable.html
             * ALTER TABLE RENAME and ADD COLUMN behave differently if the schema contains quoted table or column names 
             * or table or column names that are keywords (e.g. "CREATE" or "N" or "like") and or if there are triggers 
             * or views or foreign key constraints or WITHOUT ROWID constraints that make reference to the table that 
             * is being altered. If the schema contains such entities then some variation of the ALTER TABLE command needs 
             * to be used to avoid causing the schema to become corrupt. 
             */
            var sql = $"ALTER TABLE [{tableId}] ADD COLUMN {columnSql}";

            // Add column name comment for related traits when local ids change
            var columnName = IdConventions.ToColumnName(recordTypeTrait.Trait);
            // When the table already has a column of that name, the type string built without an
            // id is swapped for one built with the record type trait id, and the column name is
            // appended as a SQL comment.
            if (RecordTables.TryGetValue(recordTypeTrait.RecordTypeId, out var localTable))
            {
                if (localTable.Columns.Any(t => t.Column.Name == columnName))
                {
                    var search = CreateColumnTypeString(recordTypeTrait, null);
                    var replace = CreateColumnTypeString(recordTypeTrait, recordTypeTrait.Id);
                    sql = sql.Replace(search, replace) + $" /*{columnName}*/";
                }
            }

            Logger.LogDebug("INSERT COLUMN");
            await Connections.ExecuteAsync(sql);

            // The indexer throws if the record type is missing from _recordTables.
            var table = _recordTables[recordTypeTrait.RecordTypeId];
            var columns = table.Columns.ToList();
            var ci = ToColumnInfo(recordTypeTrait, columns.Count);
            columns.Add(new TraitInfo(recordTypeTrait.Trait, ci, recordTypeTrait));
            // The table entry is a record, so it is replaced by a copy that holds the longer
            // column list.
            _recordTables[recordTypeTrait.RecordTypeId] = table with { Columns = columns };
        }

        private async Task InsertColumnMetaData(RecordTypeTrait recordTypeTrait)
        {
            /*
             * Only insert entity metadata if the column has been customized in some way.
             * Otherwise, the default i nthe schema is used. This allows schemas to change 
             * default values and other metadata without a storage conflict.
             */

            if (recordTypeTrait.Required ||
                recordTypeTrait.Hidden ||
                recordTypeTrait.MetaData != null ||
                recordTypeTrait.IsLabel ||
                recordTypeTrait.SortOrder != null ||
                recordTypeTrait.RelatedRecordTypeId != null)
            {
                // A trait with none of these set writes no row, and any row already stored for it
                // is left as it is.
                await InsertOrReplaceUintaEntityMetaData(recordTypeTrait);
            }
        }

        /// <summary>
        /// Drops the trait's column. If the table is missing, this is only logged and nothing is
        /// thrown.
        /// </summary>
        private async Task DeleteColumn(RecordTypeTrait recordTypeTrait)
        {
            if (Connections == null)
            {
                throw new InvalidOperationException("Storage not initialized");
            }

            if (SqlTables?.ContainsKey(recordTypeTrait.RecordTypeId) != true)
            {
                Logger.LogWarning($"Failed to find table {recordTypeTrait.RecordTypeId} to drop column {recordTypeTrait.Id}");
                return;
            }

            // Uses the same trait-to-column-name conversion that named the column when it was
            // added.
            var sql = $"ALTER TABLE [{recordTypeTrait.RecordType.Id}] DROP COLUMN [{IdConventions.ToColumnName(recordTypeTrait.Trait)}]";
            Logger.LogDebug("DROP COLUMN");
            await Connections.ExecuteAsync(sql);
        }

        /// <summary>
        /// Builds CREATE TABLE SQL with an autoincrement oid key, one definition per record type
        /// trait, and a FOREIGN KEY for each single-valued link whose target can be a real table. A
        /// missing target table is created first through InsertTable, so the reference exists when
        /// this statement runs.
        /// </summary>
        private async Task<string> BuildCreateTableStatement(RecordType recordType, params RecordTypeTrait[] columns)
        {
            var sb = new StringBuilder();
            // AUTOINCREMENT makes SQLite record the highest rowid used for this table in its
            // sequence table.
            sb.Append($"CREATE TABLE IF NOT EXISTS [{recordType.Id}] ([oid] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL ");
            // foreign keys must be added at the end, so track them here
            var foreignKeys = new StringBuilder();
            foreach (var column in columns)
            {
                // Appends this column's definition directly into sb.
                CreateColumnSql(column, true, sb);
                // List link traits never get a foreign key.
                if (column.Trait.DataType == DataType.Link &&
                    !column.Trait.IsListTrait())
                {
                    var relatedTableId = GetRelatedTableId(column);
                    // make sure the links are added after tables have been created
                    if (SqlTables?.ContainsKey(relatedTableId) != true)
                    {
                        var children = await GetChildRecordTypes(relatedTableId);
                        // A target with child record types gets no foreign key. continue skips
                        // only the FOREIGN KEY clause, because the column definition was already
                        // appended.
                        if (children.Count > 0)
                        {
                            Logger.LogWarning($"Foreign key to {relatedTableId} cannot be enforced at the DB level because it's a group record type");
                            continue;
                        }
                        else
                        {
                            Logger.LogWarning($"{relatedTableId} does not yet exist as a table but {recordType.Id} is referencing it");

                            // Throws if the target is not in RecordTables. Creating it with all
                            // its traits can recurse back into this method for its own links.
                            var table = RecordTables[relatedTableId];

                            await InsertTable(table.RecordType, [.. table.Traits.Keys]);
                        }
                    }

                    // Every reference points at the target table's oid.
                    foreignKeys.Append($", FOREIGN KEY ({IdConventions.ToColumnName(column.Trait)}) REFERENCES [{relatedTableId}](oid)");
                }
            }

            // SQL allows table constraints only after all column definitions, so they were
            // collected separately and go last.
            sb.Append(foreignKeys);

            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Takes the record type trait's related id, falling back to the trait's, and maps it to
        /// the current id. Example: a link made before its target was inserted, stored under the
        /// target's earlier id, resolves to the table whose IdBeforeInsert equals that earlier id.
        /// </summary>
        private string GetRelatedTableId(RecordTypeTrait column)
        {
            var relatedTableId = column.RelatedRecordTypeId ?? column.Trait.RelatedRecordTypeId;

            // get the latest related table id. The original seems to get inserted, then updated
            var linkedTableInfo = RecordTables.Values.FirstOrDefault(t => t.IdBeforeInsert == relatedTableId);
            if (linkedTableInfo != null)
            {
                relatedTableId = linkedTableInfo.RecordType.Id;
            }

            return relatedTableId;
        }

        private async Task DeleteTraitEntity(Trait trait)
        {
            if (Connections == null) { throw new InvalidOperationException(); }
            // Record type trait and template data entities whose JSON contains the quoted trait id
            // are deleted too. Only the whole quoted id matches, so ids that merely contain this
            // one are kept.
            var quotedTraitId = "\"" + trait.Id + "\"";
            await Connections.EntityTable.Where(t => t.Id == trait.Id || ((t.EntityType == UintaDataType.RecordTypeTrait || t.EntityType == UintaDataType.TemplateData) && t.EntityJson!.Contains(quotedTraitId) == true)).DeleteAsync();
            // The cache entry is removed before disposal, and the instance must not be used after
            // this method returns.
            Cache.TryRemove(trait.ToKey());
            trait.Dispose();
        }

        private async Task DeleteEntityMetaData(UintaObject recordType)
        {
            // Removes the metadata row matching both id and entity type. Both values are passed as
            // bound parameters.
            await Connections.ExecuteAsync($"DELETE FROM [uinta__entity] where [id] = ? and [type] = ?", recordType.Id, recordType.EntityType);
        }

        /// <summary>
        /// i is the column's position within the table.
        /// </summary>
        private ColumnInfo ToColumnInfo(RecordTypeTrait recordTypeTrait, int i)
        {
            return new ColumnInfo(
                        i,
                        IdConventions.ToColumnName(recordTypeTrait.Trait),
                        recordTypeTrait.Trait.ToSqliteDataType(),
                        recordTypeTrait.Required);
        }

        /// <summary>
        /// Writes the record at the rowid derived from its id, so INSERT OR REPLACE overwrites that
        /// row instead of adding another. It then refreshes the table's column info and the cached
        /// trait data.
        /// </summary>
        private async Task UpsertRecord(Record record)
        {
            var (columns, values, parameters, traitInfo) = GetColumnValuesSql(record);

            // columns is joined with "], [", so the outer brackets here complete the quoting of
            // every name.
            var sql = $"INSERT OR REPLACE INTO [{record.RecordType.Id}] ([oid],[{columns}]) VALUES ({IdConventions.GetRowIdFromRecord(record)},{values})";

            Logger.LogDebug($"UPDATE RECORD {record.Id}");
            await Connections.ExecuteAsync(sql, parameters.ToArray());

            await UpdateRecordTableColumns(record);
            UpdateTraitDataAfterSave(record);
        }

        /// <summary>
        /// Inserts a new row with a rowid chosen here, derives the record id from the rowid SQLite
        /// reports, then updates the trait data ids built from that record id.
        /// </summary>
        private async Task InsertRecord(Record record)
        {
            var (columns, values, parameterValues, traitInfo) = GetColumnValuesSql(record);
            var parameters = parameterValues as object[] ?? parameterValues.ToArray();

            // Make sure the rowid value is set (in case column names or trait names changed)
            var seq = SqlTables?.ContainsKey(SequenceTable) == true
                    ? await Connections.ExecuteScalarAsync<long>($"select seq from {SequenceTable} where name = ?", record.RecordTypeId) + 1
                    : 1;

            // A numeric primary key column, if the table has one, holds the rowid; otherwise the
            // implicit oid column does.
            var rowIdToRowId = RecordTables[record.RecordTypeId].Columns.FirstOrDefault(t => t.Column.PrimaryKey && t.Trait.DataType == DataType.Number);
            var rowIdColumnName = rowIdToRowId?.Column.Name ?? "oid";

            // A record without values inserts the rowid alone.
            if (parameters.Any() != true)
            {
                columns = rowIdColumnName;
                values = "?";
                parameters = [seq];
            }
            else
            {
                // IndexOf also returns -1 when no key column was found, and in that case the rowid
                // column is added.
                var rowIdIndex = traitInfo.IndexOf(rowIdToRowId);
                if (rowIdIndex < 0)
                {
                    // The name is prepended. Because every placeholder is "?", one more at the end
                    // of values still matches the parameter prepended below.
                    columns = rowIdColumnName + "],[" + columns;
                    values += ",?";
                    parameters = new List<object>() { seq }.Concat(parameters).ToArray();
                }
                else
                {
                    // The record's own value for the key column is replaced by the chosen rowid.
                    parameters[rowIdIndex] = seq;
                }
            }

            await Connections.StartOrContinueTransaction(async () =>
            {
                // On the first insert the table is created from every record type trait known for
                // it.
                if (SqlTables?.ContainsKey(record.RecordType.Id) != true)
                {
                    var columnInfo = RecordTables[record.RecordType.Id].Columns;
                    await InsertTable(record.RecordType, columnInfo.Select(c => c.RecordTypeTrait!).ToArray());
                }

                var sql = $"INSERT INTO [{record.RecordType.Id}] ([{columns}]) VALUES ({values})";

                Logger.LogDebug("INSERT RECORD");
                await Connections.ExecuteAsync(sql, parameters);

                // The rowid just written; it becomes the source of the record id.
                var rId = await Connections.ExecuteScalarAsync<long>("select last_insert_rowid()");
                Logger.LogDebug("Inserted record: " + rId);

                var recordId = IdConventions.GetRecordId(record.RecordType, rId);

                // Must come before UpdateTraitDataAfterSave, which builds trait data ids from
                // record.Id.
                record.SetId(recordId);

                await UpdateRecordTableColumns(record);

                // track this
                if (SqlTables?.ContainsKey(SequenceTable) != true)
                {
                    // Marks the sequence table as present, so later inserts take seq + 1 from it
                    // instead of starting at 1.
                    SqlTables ??= new();
                    SqlTables[SequenceTable] = Array.Empty<ColumnInfo>();
                }
            });

            UpdateTraitDataAfterSave(record);
        }

        private async Task EnsureExtendedRecordMetaDataTableCreated(Record record)
        {
            // Requires SqlTables, and creates the extended table only when it is not already
            // listed there.
            if (SqlTables == null) { throw new InvalidOperationException(); }

            var extendedTableName = record.RecordType.GetExtendedRecordTableName();
            if (!SqlTables.ContainsKey(extendedTableName))
            {
                await CreateExtendedRecordTable(record.RecordType, extendedTableName);
            }
        }

        private JObject DefineExtendedRecordTable(string extendedTableName)
        {
            var recordExtended = GetExtendedRecordTableDefinition();
            // Only the integer oid key is defined here. The returned JObject is the shared full
            // definition, not the object passed to DefineTable.
            Connections.DefineTable(extendedTableName,
                new JObject() {
                    // only want to define the primary key/rowid here; the default is `id`
                    // and we want it to be an integer
                        { "oid", 0 } });
            return recordExtended;
        }

        // Avoid having to create up a record just for creating an extended table definition
        private static JObject GetExtendedRecordTableDefinition()
        {
            // Built once and kept in a static field. Every call returns the same JObject, so a
            // change made by one caller is seen by all later ones.
            if (_extendedRecordTableDefinition != null) { return _extendedRecordTableDefinition; }
            var defaults = new RecordEntity(string.Empty, string.Empty, "{}", DateTimeOffset.Now, string.Empty)
            {
                Id = string.Empty,
                Archived = false,
                ReservedName = string.Empty,
                LocalCreated = DateTimeOffset.UtcNow,
                LocalUpdated = DateTimeOffset.UtcNow,
                RecordTypeId = string.Empty,
                Name = string.Empty,
                SubsectionParentId = string.Empty,
                OwnedById = string.Empty,
                UpdatedById = string.Empty,
                Style = Model.MetaData.StyleMetaData.Empty,
                RecordDate = DateTimeOffset.Now,
                MaxX = 0,
                MaxY = 0,
                MetaDataString = string.Empty,
                MinX = 0,
                MinY = 0,
                Version = string.Empty
            };
            // Serializing a RecordEntity filled with empty values gives one property per stored
            // field, which serves as the column template.
            var record = JObject.FromObject(defaults);
            var emptyJson = JToken.Parse("{}");
            // style and metaData become empty JSON objects, which GetColumnValuesSql stores as
            // JSON text.
            record["style"] = emptyJson;
            record["metaData"] = emptyJson;
            // Trait data, version and Id are left out of the template, and oid becomes the integer
            // key in place of Id.
            record.Remove("traitData");
            record.Remove("version");
            record.Remove("Id");
            record.Add("oid", 0);
            _extendedRecordTableDefinition = record;
            return record;
        }

        /// <summary>
        /// Maps the trait data to its record and refreshes any tracked instance of it.
        /// </summary>
        private void EnsureTraitDataIsCached(Record record, string recordTypeTraitId, TraitDataEntity traitData)
        {
            Cache.MapTraitDataId(record, traitData.Id);
            Cache.Update(traitData, this);
        }

        /// <summary>
        /// Runs after a save, once record.Id is final. For each trait data entry whose id differs
        /// from the one derived from the record id and trait id, the id is rewritten in the
        /// record's trait data JSON, in the trait data itself and in any cached instance. The
        /// updated record entity is then written to the cache.
        /// </summary>
        private void UpdateTraitDataAfterSave(Record record)
        {
            Cache.TrackDomainObject(record, this);
            RecordEntity recordEntity = (RecordEntity)record.ToEntity();
            // Edits are made to a copy of the JSON text, and the entity is replaced once at the
            // end.
            StringBuilder traitDataJson = new StringBuilder(recordEntity.TraitDataJson);
            foreach (var trait in record.TraitDataEntities)
            {
                var traitData = trait.Value;
                var traitId = trait.Key;

                var oldTraitDataId = traitData.Id;
                var newTraitDataId = IdConventions.GetTraitDataId(record.Id, traitId);

                /*
                 * If the ids match, there's nothing we need to do because Everything is up-to-date.
                 * Otherwise, we need to verify a few things:
                 * * Make sure all references in record that use the OLD TraitDataId are replaced with the new one. 
                 * * Update the inner TraitData object to use the new TraitDataId
                 * * Link the new TraitData object to the record
                 */
                if (oldTraitDataId == newTraitDataId)
                {
                    // It's the same, so just make sure the sub-object is cached
                    EnsureTraitDataIsCached(record, traitId, traitData);
                    continue;
                }

                // Replace old TIDs in the record traitData json with new TIDs
                traitDataJson.Replace(oldTraitDataId, newTraitDataId);
                // Entities are records, so the new id lives in a copy; record.TraitDataEntities
                // itself is not changed by this method.
                var updated = traitData with { Id = newTraitDataId };
                traitData = updated;

                // Inner TraitData objects can link to each other. 
                // In that case, their sub-traitdata objects might also need replacing.
                while (Cache.HasCachedId(UintaDataType.TraitData, oldTraitDataId))
                {
                    // The loop runs until the cache stops reporting the old id, so the removal and
                    // update in its body are what end it.
                    var innerTraitData = Cache.TryGetCacheObject<Model.TraitData.TraitDataBase>(oldTraitDataId);
                    if (innerTraitData != null)
                    {
                        Cache.TryRemove(traitData.ToKey(), innerTraitData, false);
                        // The cached instance is updated in place to the new id and is then
                        // tracked under the record.
                        innerTraitData.Update(traitData, this);
                        Cache.TrackDomainObject(innerTraitData, record);
                    }
                }

                //  Make sure the sub-object is cached
                EnsureTraitDataIsCached(record, traitId, traitData);
            }

            // Only the trait data JSON changes; every other field comes from the ToEntity call
            // above.
            var updatedRecordEntity = recordEntity with
            {
                TraitDataJson = traitDataJson.ToString()
            };
            recordEntity = updatedRecordEntity;
            Cache.Update(recordEntity, this);
        }

        /// <summary>
        /// Splits a JObject into the parts of a parameterized INSERT: names joined by "], [" for
        /// the caller to wrap in brackets, one "?" per property, and the values in the same
        /// property order.
        /// </summary>
        private (string Columns, string Values, IEnumerable<object> Parameters) GetColumnValuesSql(JObject record)
        {
            string columns = string.Join("], [", record.Properties().Select(p => p.Name));
            string values = string.Join(", ", Enumerable.Range(1, record.Count).Select(_ => "?"));

            // Lazily evaluated, so each enumeration converts the values again.
            IEnumerable<object> parameters = record
                .Properties()
                .Select(p =>
                {
                    switch (p.Value.Type)
                    {
                        // Nested objects, arrays and raw JSON are stored as JSON text.
                        case JTokenType.Object:
                        case JTokenType.Array:
                        case JTokenType.Raw:
                            return p.Value.ToString();

                        default:
                            var value = p.Value.ToObject<object>();
                            if (value is DateTimeOffset ds)
                            {
                                // The round-trip "O" format writes seven fraction digits. Where
                                // the last four are zeros directly before a minus sign, as with a
                                // negative offset, they are dropped, while text before a "+"
                                // offset stays as written.
                                return ds.ToString("O").Replace("0000-", "-");
                            }
                            return value;
                    }
                });
            return (columns, values, parameters);
        }
    }
}

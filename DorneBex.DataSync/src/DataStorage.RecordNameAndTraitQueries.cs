using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace DorneBex.DataSync
{
    public partial class DataStorage : IDisposable, IAsyncDisposable, ICachedDataStorage, IDataStorage, DorneBex.DataSync.Template.ITemplateStorage, ITransactionalStorage
    {
        // Find record by name
        public async Task<Record> GetRecord(string name)
        {
            // Execute the query using operator notation
            IAsyncEnumerable<RecordEntity> results =
                RecordTable
                    .Where(t => t.Name == name)
                    .ToAsyncEnumerable();

            // Since this name query presumably should come against the server, we are a bit more
            // defensive in assuming there could be more than one response
            await foreach (RecordEntity entity in results)
            {
                // Returns only the first match; later rows with the same name are never read.
                return await this.Cache.GetOrCreate<Record>(entity, this);
            }

            // no matching record data
            return null;
        }

        // Check whether an attachment with the given ID is stored
        public async Task<bool> HasAttachment(string attachmentId)
        {
            // Without an attachment table nothing can be stored, so there is no query to run.
            if (AttachmentTable == null)
            {
                return false;
            }

            string tableName = AttachmentTable.TableName;
            IList<JObject> result = await ExecuteQueryAsync(tableName, "select count(*) from " + tableName + " where id = @p1",
                new Dictionary<string, object> { { "@p1", attachmentId } });
            // Comparing a null long? with 0 gives false, so a missing row or column reads as "no
            // attachment".
            return result.FirstOrDefault()?["count(*)"]?.Value<long>() > 0;
        }

        public async Task<bool> HasData(RecordTypeTrait recordTypeTrait)
        {
            // Can short-circuit database usage if trait is of a type that can't have trait data (no need to check it)
            if(recordTypeTrait.Trait.DataType == DataType.Logic)
            {
                return false;
            }

            // Execute the query using operator notation
            IAsyncEnumerable<RecordEntity> result =
                RecordTable
                    .Where(t => t.TraitDataJson.Contains(recordTypeTrait.Id))
                    .Take(1)
                    .ToAsyncEnumerable();

            // Since we already filtered on trait ID, we just check if this trait in trait data is not flagged as deleted
            await foreach (RecordEntity entity in result)
            {
                Record record = await this.Cache.GetOrCreate<Record>(entity, this);
                // Cached object found by a match on the raw JSON text; the key check rules out IDs
                // that only appeared as a substring elsewhere.
                if (record.TraitData.ContainsKey(recordTypeTrait.Id)
                    && !record.TraitData[recordTypeTrait.Id].Deleted)
                {
                    return true;
                }
            }

            // no matching record data
            try
            {
                // Fallback scans every record row: json_each expands the traitData object so each
                // trait ID becomes a row key, and only entries without a deleted property count.
                string tableName = "uinta_record";
                string metaDataString = $"{tableName}.traitData";
                string query = $"select count(*) from {tableName}, json_each({metaDataString}) as 'RecordData' " +
                    "where key = @p1 and json_extract(RecordData.value,'$.deleted') is null";

                IList<JObject> countRows = await Store!.ExecuteQueryAsync(tableName, query,
                    new Dictionary<string, object> { { "@p1", recordTypeTrait.Id } });
                // A count(*) query always yields exactly one row, so First() holds; the column is
                // named by its expression text, "count(*)".
                Int64 count = countRows.First().Value<Int64>("count(*)");
                return count > 0;
            }
            catch (Microsoft.Datasync.Client.SQLiteStore.SQLiteException se)
            {
                string message = $"Failed to perform JSON query to detect deleted trait data:\n{se.SqliteMessage}";
                Logger.LogError(se, message);
                // Rethrown after logging so callers see the SQLite failure instead of a false "no
                // data".
                throw;
            }
        }

        // Perform a query of traits
        public async Task<IReadOnlyCollection<Trait>> GetTraits(TraitQuery queryData)
        {
            // Each non-null field adds one more Where; with all fields null every trait is
            // returned.
            ITableQuery<TraitEntity> query = TraitTable.CreateQuery();

            if (queryData.ValueType != null)
            {
                query = query.Where(t => t.ValueType == queryData.ValueType!);
            }

            if (queryData.DataType != null)
            {
                query = query.Where(t => t.DataType == (int)queryData.DataType!);
            }

            if (queryData.MetaDataContains != null)
            {
                // Plain text match on the serialized metadata, so the value may also hit keys or
                // other fields.
                query = query.Where(t => (t.MetaDataString!).Contains(queryData.MetaDataContains!));
            }

            if (queryData.RelatedRecordTypeId != null)
            {
                query = query.Where(t => t.RelatedRecordTypeId == queryData.RelatedRecordTypeId!);
            }

            if (queryData.Limit != null)
            {
                // Take is added after every filter, so the limit caps filtered results; a limit of
                // 0 returns an empty collection.
                query = query.Take(queryData.Limit!.Value);
            }

            // Execute query using operator notation
            var results = new List<Trait>();
            await foreach (TraitEntity entity in query.ToAsyncEnumerable())
            {
                // Entities go through the cache so repeated queries hand back shared Trait
                // objects.
                results.Add(await this.Cache.GetOrCreate<Trait>(entity, this));
            }

            return results;
        }
    }
}

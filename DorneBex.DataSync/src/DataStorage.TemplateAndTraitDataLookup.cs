/*
 * Reads template data and trait data from the local offline tables and turns each stored entity
 * into an object through Cache.GetOrCreate. GetTemplateData builds one table query from whichever
 * query fields are set, then streams the matching rows. GetTraitDataByIdAsync first looks for the
 * trait object and its owning record id in the cache. If the object is not cached, it loads it
 * from the known record, or else scans the records whose trait JSON mentions the id.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Web;
using SQLite;

namespace DorneBex.DataSync
{
    public partial class DataStorage : IDataStorage, ITransactionalStorage, ICachedDataStorage, ITemplateStorage, IDisposable, IAsyncDisposable
    {
        public async Task<IReadOnlyCollection<TemplateData>> GetTemplateData(TemplateDataQuery query)
        {
            var templates = new List<TemplateData>();
            var tableQuery = TemplateDataTable.CreateQuery();
            // Each filter is added only when its query field is non-null, so a query with no
            // fields set matches every row.
            if (query.RecordTypeId != null)
            {
#pragma warning disable CA1307 // Specify StringComparison for clarity
                tableQuery = tableQuery.Where(t => t.RecordTypeId == query.RecordTypeId);
#pragma warning restore CA1307 // Specify StringComparison for clarity
            }
            if (query.TraitId != null)
            {
#pragma warning disable CA1307 // Specify StringComparison for clarity
                tableQuery = tableQuery.Where(t => t.TraitId == query.TraitId);
#pragma warning restore CA1307 // Specify StringComparison for clarity
            }
            if (query.Index != null)
            {
#pragma warning disable CA1307 // Specify StringComparison for clarity
                tableQuery = tableQuery.Where(t => t.Index == query.Index);
#pragma warning restore CA1307 // Specify StringComparison for clarity
            }
            if (query.MetaDataContains != null)
            {
#pragma warning disable CA1307 // Specify StringComparison for clarity
                // This is a substring match on the stored metadata text, not a structured match on
                // the metadata itself.
                tableQuery = tableQuery.Where(t => t.MetaDataString.Contains(query.MetaDataContains));
#pragma warning restore CA1307 // Specify StringComparison for clarity
            }
            if (query.Type != null)
            {
#pragma warning disable CA1307 // Specify StringComparison for clarity
                tableQuery = tableQuery.Where(t => t.Type == (int)query.Type);
#pragma warning restore CA1307 // Specify StringComparison for clarity
            }
            if (query.ReservedName != null)
            {
                tableQuery = tableQuery.Where(t => t.ReservedName == query.ReservedName);
            }
            if (query.Limit != null)
            {
                tableQuery = tableQuery.Take((int)query.Limit);
            }
            // OrderBy works only as a flag: any non-null value sorts by LocalUpdated, newest
            // first.
            if (query.OrderBy != null)
            {
                tableQuery = tableQuery.OrderByDescending(t => t.LocalUpdated);
            }

            await foreach (var templateEntity in tableQuery.ToAsyncEnumerable())
            {
                // Entities are awaited one at a time, so the result keeps the order in which the
                // query yields rows.
                templates.Add(await Cache.GetOrCreate<TemplateData>(templateEntity, this));
            }

            return templates;
        }

        public async Task<(T item, Record record)> GetTraitDataByIdAsync<T>(string id)
            where T : UintaObject
        {
            var data = Cache.TryGetCacheObject<T>(UintaDataType.TraitData, id);
            // This gives the id of the record that owns this trait data when the cache knows it;
            // otherwise it is null and the slower paths below are needed.
            var recordId = Cache.TryGetRecordIdRecordTypeTraitDataId(id);
            Record record = null;

            if (recordId != null)
            {
                record = await this.LookupAsync<Record>(recordId);
            }
            if (data != null)
            {
                if (recordId != null)
                {
                    // On the cached path, the record taken from the cache replaces the one loaded
                    // above. If it is missing there, a warning is logged and the data is still
                    // returned with a null record.
                    record = Cache.TryGetCacheObject<Record>(UintaDataType.Record, recordId);
                }
                if (record == null)
                {
                    Logger.LogWarning("Failed to find associated trait data record in cache");
                }
                return (data, record);
            }

            if (recordId != null)
            {
                // The record id is known but the trait object is not cached, so TraitData<T>
                // resolves the object from the loaded record.
                return (await TraitData<T>(record, id), record);
            }
            else
            {
                //If this path is being hit often then we probably need a cache method for TraitData contains to avoid a full table scan.
                Logger.LogWarning("Inefficient TraitData lookup query being executed for " + typeof(T).Name + " " + id);
                // The id can appear anywhere in TraitDataJson, so a matching row may not hold it
                // as trait data. Each candidate is therefore checked by TraitData<T>, and the
                // first non-null result wins.
                var traitDataRecords = RecordTable.Where(r => r.TraitDataJson.Contains(id));
                await foreach (var recordEntity in traitDataRecords.ToAsyncEnumerable())
                {
                    record = await this.Cache.GetOrCreate<Record>(recordEntity, this);
                    data = await TraitData<T>(record, id);
                    if (data != null)
                    {
                        return (data, record);
                    }
                }
            }
            // When nothing is found, the default tuple (null, null) is returned.
            return default;
        }
    }
}

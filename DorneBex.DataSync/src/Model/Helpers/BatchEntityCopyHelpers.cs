/*
 * Copies entities in bulk between the typed tables of a DataStorage and its offline SQLite store,
 * and queues them for sync. FetchEntities reads one page of a table chosen from the entity type.
 * BatchUpsertEntities serializes the non-null items with the shared serializer settings and
 * upserts them in one call. It then hands the same items to BatchUpsertEntityOperations, which
 * appends one pending Update row per item to the __operations queue. Sequence numbers continue
 * from the highest one already stored.
 */
using System.Runtime.CompilerServices;
using DorneBex.DataSync.Model.Entity;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model.Helpers;

internal static class BatchEntityCopyHelpers
{
    /// <summary>
    /// Chooses the table from the UintaDataType mapped to T and applies Skip then Take, so skip 100
    /// and take 50 yields the 101st to 150th rows in table order. OfType&lt;T&gt; keeps only rows
    /// that are a T. Attachment and TraitData throw NotSupportedException, while MetaData and
    /// Undefined throw ArgumentException.
    /// </summary>
    internal static IAsyncEnumerable<T> FetchEntities<T>(this DataStorage dataStore, int skip, int take)
        where T: UintaEntityBase
    {
        return UintaDataTypeExtensions.GetDataType<T>() switch
        {
            UintaDataType.ProjectUser => dataStore.UserTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>(),
            UintaDataType.RecordType => dataStore.RecordTypeTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>(),
            UintaDataType.Trait => dataStore.TraitTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>(),
            UintaDataType.RecordTypeTrait => dataStore.RecordTypeTraitTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>(),
            UintaDataType.TemplateData => dataStore.TemplateDataTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>(),
            UintaDataType.Record => dataStore.RecordTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>(),
            UintaDataType.Link => dataStore.LinkTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>(),
            UintaDataType.Setting => dataStore.SettingTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>(),
            UintaDataType.Attachment or UintaDataType.TraitData => throw new NotSupportedException(),
            UintaDataType.MetaData or UintaDataType.Undefined => throw new ArgumentException("Invalid type", nameof(T)),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    internal static async Task BatchUpsertEntities<T>(this DataStorage dataStore, IEnumerable<T> dataObjects) where T : UintaEntityBase
    {
        var dataType = UintaDataTypeExtensions.GetDataType<T>();
        var tableName = dataType.ToTableName();

        dataStore.Logger.LogDebug("Batch upserting {Count} {TableName}", dataObjects.Count(), tableName);

        var serializer = JsonSerializer.Create(JsonSerializeHelper.SerializerSettings);
        await dataStore.Store.UpsertAsync(tableName, dataObjects.Where(t => t != null).Select(x => JObject.FromObject(x, serializer)), true);

        await BatchUpsertEntityOperations(dataStore, tableName, dataObjects);
    }

    private static async Task BatchUpsertEntityOperations<T>(this DataStorage dataStore, string tableName, IEnumerable<T> dataObjects)
        where T: UintaEntityBase
    {
        var store = dataStore.Store;

        // An empty queue returns a null max, which the fallback below turns into 0, so the first
        // new operation gets sequence 1.
        var maxSequenceJson = await store.ExecuteQueryAsync(tableName, "select max(sequence) from __operations");
        var maxSequenceVal = maxSequenceJson.FirstOrDefault()?.Value<int?>("max(sequence)") ?? 0;

        var newOperations = new List<JObject>();

        // Sequence numbers are pre-incremented, so with a stored max of 41 three items get 42, 43
        // and 44.
        foreach (var item in dataObjects)
        {
            newOperations.Add(BatchInsertHelper.ToOperation(Microsoft.Datasync.Client.Offline.Queue.TableOperationKind.Update, Microsoft.Datasync.Client.Offline.Queue.TableOperationState.Pending, tableName, item.Id, ++maxSequenceVal));
        }

        // BatchInsertOperations reads its column list from the first row, so it is only called
        // when there is at least one row.
        if (newOperations.Count > 0)
        {
            await store.BatchInsertOperations(tableName, newOperations);
        }
    }
}

using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace DorneBex.DataSync
{
    /// <summary>
    /// Shared class to interact with the Attachments database table.
    /// </summary>
    internal static class AttachmentSqlHelper
    {
        /// <summary>
        /// Gets a single attachment from the provided attachment ID.
        /// </summary>
        /// <param name="storage">The <see cref="ICachedDataStorage"/>.</param>
        /// <param name="id">The ID of the attachment.</param>
        /// <returns>The <see cref="Model.Attachment"/> for the provided id.</returns>
        public static async Task<Model.Attachment?> Lookup(ICachedDataStorage storage, string id)
        {
            var store = storage.Store;
            // With no open store this returns null, the same as when no row matches. Callers
            // cannot tell the two cases apart.
            if (store == null)
            {
                storage.Logger.LogError("Cannot look up attachment {Id} because the storage has no open store connection (project not open).", id);
                return null;
            }

            var query = "SELECT * FROM uinta_attachment WHERE id = $id";
            var parameters = new Dictionary<string, object?>()
            {
                ["$id"] = id
            };
            var result = await store.ExecuteQueryAsync(storage.DefaultTableName, query, parameters);

            // The id is the primary key, so at most one row can match.
            if (result.Count is 0)
            {
                return null;
            }

            return new Model.Attachment(RowToPoco(result[0]).ToEntity(), storage);
        }

        /// <summary>
        /// Inserts a single attachment into the database
        /// </summary>
        /// <param name="storage">The <see cref="ICachedDataStorage"/>.</param>
        /// <param name="attachment">The <see cref="Model.Entity.AttachmentEntity"/> containing the data to insert.</param>
        public static async Task Insert(this ICachedDataStorage storage, Model.Entity.AttachmentEntity attachment)
        {
            var (query, parameters) = CreateInsertQueryAndParameters(attachment);

            // Unlike Lookup and Delete, this assumes the store is open and does not check for
            // null.
            await storage.Store!.ExecuteQueryAsync(storage.DefaultTableName, query, parameters);
        }

        /// <summary>
        /// Inserts the provided attachments into the database. There is no additional checking so
        /// all checking needs to be done ahead of time.
        /// </summary>
        /// <param name="storage">The <see cref="ICachedDataStorage"/>.</param>
        /// <param name="attachments">The <see cref="Model.Attachment"/> collection containing the data to be inserted.</param>
        // NOTE: We cannot use the provided SQLiteStore methods for inserting
        //       multiple documents. We need more control in this case.
        public static async Task BatchInsert(this ICachedDataStorage storage, IEnumerable<Model.Attachment> attachments)
        {
            // This method opens its own connection to the database file instead of using the
            // store, so it needs no open store. Ticks storage matches how SQLite-net maps
            // DateTime, though the attachment columns hold no dates.
            var connection = new SQLite.SQLiteAsyncConnection(storage.ActiveDatabasePath, storeDateTimeAsTicks: true);
            try
            {
                await connection.ExecuteAsync("PRAGMA foreign_keys = OFF;", Array.Empty<object>());
                // A single explicit transaction makes the whole batch commit at once. If any
                // insert throws, COMMIT is skipped, and closing the connection in the finally
                // block discards the uncommitted rows.
                await connection.ExecuteAsync("BEGIN TRANSACTION", Array.Empty<object>());

                foreach (var d in attachments)
                {
                    var (query, parameters) = CreateInsertQueryAndParameters(d.Entity);

                    // SQLite-net binds arguments by position, so the dictionary values must come
                    // out in the same order as the placeholder names written into the VALUES list.
                    // Both are read from the same dictionary, in the same order.
                    await connection.ExecuteAsync(query, parameters.Values.ToArray());
                }

                await connection.ExecuteAsync("COMMIT TRANSACTION", Array.Empty<object>());
            }
            finally
            {
                await connection.ExecuteAsync("PRAGMA foreign_keys = ON;", Array.Empty<object>());
                await connection.CloseAsync();
            }
        }

        /// <summary>
        /// Updates the database with the provided attachment data. Only the basic attachment data can be updated.
        /// The related record ID cannot be changed.
        /// </summary>
        /// <param name="storage">The <see cref="ICachedDataStorage"/>.</param>
        /// <param name="attachment">The <see cref="Model.Entity.AttachmentEntity"/> containing the new data.</param>
        public static async Task Update(this ICachedDataStorage storage, Model.Entity.AttachmentEntity attachment)
        {
            var query = new StringBuilder();
            // recordId is deliberately left out of the SET list, so an update never moves an
            // attachment to another record.
            query.Append("update uinta_attachment set ");
            query.AppendLine("[index] = $index, ");
            query.AppendLine("[name] = $name, ");
            query.AppendLine("[mimeType] = $mime, ");
            query.AppendLine("[isUploaded] = $uploaded, ");
            query.AppendLine("[data] = $data");
            query.AppendLine("where id = $id");

            var parameters = new Dictionary<string, object?>
            {
                ["$id"] = attachment.Id,
                ["$index"] = attachment.Index,
                ["$name"] = attachment.DisplayName,
                ["$mime"] = attachment.MimeType,
                ["$uploaded"] = attachment.IsUploaded == null ? null : Convert.ToInt32(attachment.IsUploaded),
                ["$data"] = attachment.Data,
            };

            storage.Logger.LogDebug(query.ToString());
            await storage.Store!.ExecuteQueryAsync(storage.DefaultTableName, query.ToString(), parameters);
        }

        /// <summary>
        /// Deletes an attachment from the database.
        /// </summary>
        /// <param name="id">The ID of the attachment.</param>
        /// <param name="storage">The <see cref="ICachedDataStorage"/>.</param>
        public static async Task Delete(ICachedDataStorage storage, string id)
        {
            var store = storage.Store;
            if (store == null)
            {
                storage.Logger.LogError("Cannot delete attachment {Id} because the storage has no open store connection (project not open).", id);
                return;
            }

            await store.ExecuteQueryAsync(storage.DefaultTableName, "DELETE from uinta_attachment where id = $p1", new Dictionary<string, object?>()
            {
                ["$p1"] = id
            });

            // The cached entry is evicted after the row is deleted, so a cached copy cannot bring
            // back an attachment that no longer exists.
            storage.Cache.TryRemove((UintaDataType.Attachment, id));

            storage.Logger.LogDebug("Deleted attachment with ID {Id}", id);
        }

        /// <summary>
        /// Removes all attachments with the provided record ID.
        /// </summary>
        /// <param name="recordId">The ID of the record owning the attachments.</param>
        /// <param name="storage">The <see cref="ICachedDataStorage"/>.</param>
        public static async Task DeleteAttachmentsForRecordId(string recordId, ICachedDataStorage storage)
        {
            try
            {
                await storage.Store!.ExecuteQueryAsync(storage.DefaultTableName, "delete from uinta_attachment where recordId = $r", new Dictionary<string, object?>()
                {
                    ["$r"] = recordId
                });
            }
            catch (SQLiteException sqlEx)
            {
                storage.Logger.LogWarning(sqlEx, sqlEx.SqliteMessage);
                // Error code 1 with "no such table" means the attachment table has not been
                // created yet, so there is nothing to delete and the error is swallowed. Every
                // other SQLite failure is rethrown.
                if (sqlEx.SqliteErrorCode != 1 || !sqlEx.SqliteMessage.Contains("no such table"))
                {
                    // something went horribly wrong
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets an <see cref="IAsyncEnumerable{Attachment}"/> for attachments that have not been uploaded.
        /// </summary>
        /// <param name="storage">The <see cref="DataStorage"/> instance.</param>
        /// <returns>an <see cref="IAsyncEnumerable{Attachment}"/>.</returns>
        public static async IAsyncEnumerable<Model.Attachment> GetPendingUploadAttachments(DataStorage storage)
        {
            const int take = 50;
            var skip = $"";
            do
            {
                // This remembers where the page started. If no row is yielded during this pass,
                // skip still equals lastId and paging stops.
                var lastId = skip;
                // The first page has no lower bound. Later pages resume after the last id yielded,
                // which is keyset paging and needs the ORDER BY id below.
                var andId = !string.IsNullOrWhiteSpace(skip) ? " and id > $after" : "";
                var query = $"Select * From uinta_attachment where (isUploaded is NULL or isUploaded = false){andId} order by id LIMIT {take}";
                var parameters = !string.IsNullOrWhiteSpace(skip) ? new Dictionary<string, object?> { ["$after"] = skip } : null;

                await foreach(var a in GetAttachments(storage, query, parameters))
                {
                    yield return a;
                    // The cursor advances only after the caller has consumed the row, so the next
                    // page starts just past the last row actually handed out.
                    skip = a.Id;
                }

                if (skip == lastId)
                {
                  yield break;
                }
            } while (true);
        }

        /// <summary>
        /// Gets a batch of uploaded attachment IDs ordered by Id, paging the full set via <paramref name="afterId"/>.
        /// Empty attachments (0-length data) are excluded.
        /// </summary>
        /// <param name="storage">The <see cref="ICachedDataStorage"/>.</param>
        /// <param name="afterId">Return rows whose id is greater than this. Use empty string for the first page.</param>
        /// <param name="take">Maximum number of rows to return.</param>
        /// <returns>The attachment id and owning record id for each row matching the criteria.</returns>
        public static async Task<IReadOnlyList<(string Id, string RecordId)>> GetUploadedAttachmentIds(ICachedDataStorage storage, string afterId, int take)
        {
            var query = $"SELECT id, recordId FROM uinta_attachment " +
                        $"WHERE isUploaded = 1 AND length(data) > 0 AND id > $after " +
                        $"ORDER BY id LIMIT {take}";
            var parameters = new Dictionary<string, object?> { ["$after"] = afterId };
            var result = await storage.Store!.ExecuteQueryAsync(storage.DefaultTableName, query, parameters);
            // Only the id and recordId columns are selected, so the rows are not turned into full
            // attachment objects.
            return result.Select(row => (row.Value<string>("id")!, row.Value<string>("recordId")!)).ToList();
        }

        /// <summary>
        /// Flags the attachment as NOT uploaded to the main server.
        /// </summary>
        /// <param name="storage">The <see cref="ICachedDataStorage"/>.</param>
        /// <param name="id">The ID of the attachment to update.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public static async Task MarkNotUploaded(ICachedDataStorage storage, string id)
        {
            var query = "UPDATE uinta_attachment SET isUploaded = 0 WHERE id = $id";
            var parameters = new Dictionary<string, object?>
            {
                ["$id"] = id,
            };

            await storage.Store!.ExecuteQueryAsync(storage.DefaultTableName, query, parameters);
            // The cached attachment is evicted so that later reads pick up the cleared upload flag
            // instead of a stale cached copy.
            storage.Cache.TryRemove((UintaDataType.Attachment, id));
        }

        /// <summary>
        /// Gets all attachments from the database between skip and take.
        /// </summary>
        /// <param name="storage">The <see cref="DataStorage"/> instance.</param>
        /// <param name="skip">Rows to skip.</param>
        /// <param name="take">Maximum rows returned.</param>
        /// <returns>The collection of attachments.</returns>
        public static IAsyncEnumerable<Model.Attachment> GetAttachments(this DataStorage storage, int skip, int take) => GetAttachments((ICachedDataStorage)storage, skip, take);

        internal static IAsyncEnumerable<Model.Attachment> GetAttachments(ICachedDataStorage storage, int skip, int take)
        {
            // take and skip are integers, so interpolating them into the SQL cannot add other SQL
            // text.
            var query = $"Select * From uinta_attachment LIMIT {take} OFFSET {skip}";
            return GetAttachments(storage, query);
        }

        /// <summary>
        /// Gets the count for attachments that have not been uploaded to main server.
        /// </summary>
        /// <param name="storage">The <see cref="DataStorage"/> instance.</param>
        /// <returns>the pending attachment count</returns>
        public static async Task<long> GetPendingUploadAttachmentCount(DataStorage storage)
        {
            // "!= true" counts both false and null rows, which matches the NULL-or-false condition
            // used by the pending upload query.
            return await storage.AttachmentTable.Where(a => a.IsUploaded != true).LongCountAsync();
        }

        private static (string query, Dictionary<string, object?> parameters) CreateInsertQueryAndParameters(Model.Entity.AttachmentEntity attachment)
        {
            var query = new StringBuilder();
            query.Append("insert into uinta_attachment ([id],");
            query.Append("[recordId],");
            query.Append("[index],");
            query.Append("[name],");
            query.Append("[mimeType],");
            query.Append("[isUploaded],");
            query.AppendLine("[data])");

            var parameters = new Dictionary<string, object?>
            {
                ["$id"] = attachment.Id,
                ["$record"] = attachment.RecordId,
                ["$index"] = attachment.Index,
                ["$name"] = attachment.DisplayName,
                ["$mime"] = attachment.MimeType, 
                ["$uploaded"] = attachment.IsUploaded == null ? null : Convert.ToInt32(attachment.IsUploaded),
                ["$data"] = attachment.Data,
            };

            // The VALUES list is built from the dictionary keys, so the column list above and the
            // parameter entries must stay in the same order. With the current entries it becomes
            // "VALUES ($id,$record,$index,$name,$mime,$uploaded,$data);".
            query.Append("VALUES (");
            int index = 0;
            foreach (var pair in parameters)
            {
                if (index > 0)
                {
                    query.Append(",");
                }

                query.Append(pair.Key);

                index++;
            }
            query.AppendLine(");");

            return (query.ToString(), parameters);
        }

        /// <summary>
        /// Gets an <see cref="IAsyncEnumerable{Attachment}"/> for all the attachments using the <paramref name="query"/>.
        /// </summary>
        /// <param name="storage">The <see cref="ICachedDataStorage"/> instance.</param>
        /// <param name="query">The SQL query.</param>
        /// <param name="parameters">The query parameters, if any.</param>
        /// <returns>an <see cref="IAsyncEnumerable{Attachment}"/></returns>
        private static async IAsyncEnumerable<Model.Attachment> GetAttachments(ICachedDataStorage storage, string query, Dictionary<string, object?>? parameters = null)
        {
            var store = storage.Store;
            // When the store is not open, the error is logged and the sequence is simply empty
            // instead of throwing.
            if (store == null)
            {
                storage.Logger.LogError("Cannot fetch attachments because the storage has no open store connection (project not open).");
                yield break;
            }

            // The whole result set is fetched before the first row is yielded. Callers that page
            // are the ones that keep memory bounded.
            var results = await store.ExecuteQueryAsync(storage.DefaultTableName, query, parameters);
            foreach (var row in results)
            {
                yield return new Model.Attachment(RowToPoco(row).ToEntity(), storage);
            }
        }

        /// <summary>
        /// Converts a <see cref="JObject"/> result to a attachment entity.
        /// </summary>
        /// <param name="row">the data row</param>
        /// <returns>the attachment entity</returns>
        private static AttachmentPOCO RowToPoco(JObject row)
        {
            // SQLite returns integers as 64-bit values, so the flag is read as long. Any non-zero
            // value means uploaded, and NULL stays null.
            var isUploaded = row.Value<long?>("isUploaded");

            return new AttachmentPOCO
            {
                Id = row.Value<string>("id")!,
                RecordId = row.Value<string>("recordId")!,
                Index = (int)(row.Value<long?>("index") ?? 0),
                DisplayName = row.Value<string>("name"),
                MimeType = row.Value<string>("mimeType"),
                IsUploaded = isUploaded != null ? isUploaded != 0 : null,
                Data = row.Value<byte[]>("data")!,
            };
        }

        [SQLite.Table("uinta_attachment")]
        public class AttachmentPOCO
        {
          /// <summary>
          /// The column mapping mirrors the raw SQL used in this class, so a column renamed here
          /// must also be renamed in those query strings.
          /// </summary>
          [SQLite.Column("id"), SQLite.PrimaryKey]
          public string Id { get; set; } = null!;

          [SQLite.Column("recordId")]
          public string RecordId { get; set; } = null!;

          [SQLite.Column("index")]
          public int Index { get; set; }

          [SQLite.Column("name")]
          public string? DisplayName { get; set; }

          [SQLite.Column("mimeType")]
          public string? MimeType { get; set; }

          [SQLite.Column("isUploaded")]
          public bool? IsUploaded { get; set; }

          [SQLite.Column("data")]
          public byte[] Data { get; set; } = null!;

          public Model.Entity.AttachmentEntity ToEntity() => new Model.Entity.AttachmentEntity(Id, RecordId, Index, Data, DisplayName!, MimeType!, IsUploaded);
        }
    }
}

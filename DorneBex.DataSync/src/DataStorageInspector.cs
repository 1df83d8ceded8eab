/*
 * Classifies a SQLite file and, for this library's own format, reads summary facts from it without
 * changing it. GetProjectDatabaseInfo opens the file read-only and inspects the columns of
 * __operations. With no such table, DetermineGenericType tells a GeoPackage from plain SQLite. A
 * tableKind or createdAt column marks an AppKit database; otherwise InspectV2Database fills a
 * ProjectDatabaseInfo with template info, project id, operation counts and pending attachments.
 * Any exception is caught, the file is classified generically instead, and the exception is kept
 * on the result.
 */
using System.Security;
using System.Text;
using DorneBex.DataSync.GeoPackage;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Template;
using Newtonsoft.Json;
using SQLite;

namespace DorneBex.DataSync;

public static class DataStorageInspector
{
    public static async Task<ProjectDatabaseInfo> GetProjectDatabaseInfo(FileInfo file)
    {
        // Read-only flags keep the inspection from changing the file; true is sqlite-net's
        // storeDateTimeAsTicks flag.
        var connection = new SQLiteAsyncConnection(file.FullName, SQLiteOpenFlags.ReadOnly,
            true);

        try
        {
            var tableList =
                await connection.GetTableInfoAsync("__operations");

            // GetTableInfoAsync returns the table's columns, so an empty list means there is no
            // __operations table.
            if (tableList == null || tableList.Count == 0)
            {
                var generator = await DetermineGenericType(connection);
                return new ProjectDatabaseInfo { DatabaseType = generator };
            }

            var generatorType = tableList.Any(c => c.Name == "tableKind" || c.Name == "createdAt")
                ? StorageType.AppKit
                : StorageType.DataStorage;

            var databaseInfo = new ProjectDatabaseInfo
            {
                DatabaseType = generatorType,
            };

            // Only the DataStorage format is inspected further; an AppKit result carries just its
            // type.
            if (generatorType == StorageType.DataStorage)
                await InspectV2Database(connection, databaseInfo);

            return databaseInfo;
        }
        catch (Exception ex)
        {
            // The fallback probe reuses the same connection before finally closes it.
            var generator = await DetermineGenericType(connection);

            return new ProjectDatabaseInfo
            {
                DatabaseType = generator,
                Exception = ex,
            };
        }
        finally
        {
            await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Setters are internal, so only inspection code fills these; nullable members stay null when
    /// their query found nothing or did not run.
    /// </summary>
    public sealed class ProjectDatabaseInfo
    {
        public string? DetectedProjectId { get; internal set; }

        public long? PendingOperations { get; internal set; }

        internal PendingOperation? LastPending { get; set; }

        public StorageType DatabaseType { get; internal set; }

        public TemplateInfo? TemplateInfo { get; internal set; }

        internal Exception? Exception { get; set; }

        public OldDatabaseInfo? OldDatabaseInfo { get; internal set; }

        /// <summary>
        /// Set to false when the V2 inspection starts, and to true only when the operation count
        /// matches the total data row count.
        /// </summary>
        public bool? OperationsTableIsComplete { get; internal set; }
        
        public long? PendingAttachmentPushOperations { get; internal set; }
    }

    /// <summary>
    /// Null members are left out when serialized with Json.NET.
    /// </summary>
    public sealed class OldDatabaseInfo
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Icon { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? Color { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? ServerUrl { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? OfflineOnly { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? TimestampUtc { get; set; }
    }

    public sealed class ProjectSetting
    {
        [JsonProperty("key")] public string? Key { get; set; }

        [JsonProperty("secondaryKey")] public string? SecondaryKey { get; set; }

        /// <summary>
        /// Mapped both for sqlite-net, reading the value column, and for JSON through
        /// JsonStringConverter, so the stored text lands in StringValue either way.
        /// </summary>
        [JsonProperty("value")]
        [JsonConverter(typeof(JsonStringConverter))]
        [Column("value")]
        public string? StringValue { get; set; }

        [JsonProperty("type")] public SettingType Type { get; set; }
    }

    /// <summary>
    /// sqlite-net mapping for rows of __operations, used to read the first and last pending
    /// operation.
    /// </summary>
    [Table("__operations")]
    internal class PendingOperation
    {
        [Column("id"), PrimaryKey] public string? Id { get; set; }
        [Column("tableName")] public string? TableName { get; set; }
        [Column("itemId")] public string? ItemId { get; set; }
        [Column("item")] public string? Item { get; set; }
        [Column("sequence")] public long? Sequence { get; set; }
    }
    
    private static async Task<StorageType> DetermineGenericType(SQLiteAsyncConnection connection)
    {
        try
        {
            // Reads at most one row through the GeoPackageTable mapping: a row means GeoPackage,
            // and an empty table means plain SQLite.
            var geoPackageTest = await connection.Table<GeoPackageTable>().FirstOrDefaultAsync();
            return geoPackageTest != null ? StorageType.GeoPackage : StorageType.GenericSqlite;
        }
        catch (SQLiteException nofound)
        {
            // A generic SQLite error, or a message mentioning a table such as a missing one, still
            // counts as a readable SQLite file; other SQLite failures and non-SQLite exceptions
            // give Unknown.
            if (nofound.Result == SQLite3.Result.Error || nofound.Message.Contains("table"))
            {
                return StorageType.GenericSqlite;
            }

            return StorageType.Unknown;
        }
        catch (Exception ex)
        {
            return StorageType.Unknown;
        }        
    }
    
    private static async Task InspectV2Database(SQLiteAsyncConnection connection, ProjectDatabaseInfo databaseInfo)
    {
        var settingInfoQuery = "select * from uinta_setting where key = 'template_info'";
        var settings = await connection.QueryAsync<ProjectSetting>(settingInfoQuery);
        if (settings?.Count > 0)
        {
            // Only the first matching row is used; a null value leaves TemplateInfo unset.
            var json = settings[0].StringValue;

            if (json != null)
            {
                databaseInfo.TemplateInfo = JsonConvert.DeserializeObject<TemplateInfo>(json);
            }
        }

        databaseInfo.OperationsTableIsComplete = false;
        var projectIdQuery = "select * from uinta_setting where key = 'project_id'";
        var projectSettings =
            await connection.QueryAsync<ProjectSetting>(projectIdQuery);
        if (projectSettings?.Count > 0)
        {
            var projectIdJson = projectSettings[0].StringValue;

            // A value stored as a JSON string literal carries quotes and is unwrapped: the stored
            // text "abc" with its quotes becomes abc, while unquoted text is kept as it is.
            if (projectIdJson?.Contains('\"') == true)
            {
                projectIdJson = JsonConvert.DeserializeObject<string>(projectIdJson);
            }

            databaseInfo.DetectedProjectId = projectIdJson;
        }

        // SQLite returns the bare columns from the row that holds the maximum sequence; on an
        // empty table the aggregate still yields one row, with null columns.
        var lastOperationQuery = "select __operations.*, MAX(sequence) from __operations";
        var pending = await connection.QueryAsync<PendingOperation>(lastOperationQuery);
        if (pending?.Count > 0)
        {
            databaseInfo.LastPending = pending[0];
        }

        var allOperationsQuery = "select Count(*) from __operations";
        var results = await connection.QueryScalarsAsync<long?>(allOperationsQuery);
        databaseInfo.PendingOperations = results.SingleOrDefault() ?? null;

        // The same bare-column rule with MIN picks the earliest operation.
        var firstOperationQuery = "select __operations.*, MIN(sequence) from __operations";
        var firstOperationResults = await connection.QueryAsync<PendingOperation>(firstOperationQuery);
        if (firstOperationResults?.Count > 0)
        {
            // A full log starts at sequence 1 with a uinta_user row. Only then is the total row
            // count of the data tables compared with the operation count: for example, 40 rows
            // against 40 operations gives true.
            var firstOperation = firstOperationResults[0];
            
            // Detect whether operations table is full.
            if (firstOperation.Sequence == 1 && firstOperation.TableName?.Equals("uinta_user") == true)
            {
                var rowCountValues = await connection.QueryScalarsAsync<long?>(GetAllRowsCountQuery());

                if (rowCountValues?.Count == 1)
                {
                    databaseInfo.OperationsTableIsComplete = rowCountValues.Single() == databaseInfo.PendingOperations;
                }
            }
        }
        
        // Count attachments that have not been uploaded yet
        try
        {
            // Counts attachment rows not flagged as uploaded. A failure, such as a missing
            // attachment table, is written to Trace and leaves the count null without failing the
            // inspection.
            databaseInfo.PendingAttachmentPushOperations = await connection.Table<AttachmentSqlHelper.AttachmentPOCO>()
                .Where(x => x.IsUploaded != true)
                .CountAsync();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(ex.Message);
        }
    }
    
    private static string GetAllRowsCountQuery()
    {
        var sb = new StringBuilder();
        sb.AppendLine("SELECT SUM(row_count) From (");
        
        var subquerryTables = new List<string>
        {
            "uinta_link",
            "uinta_record",
            "uinta_record_type",
            "uinta_record_type_trait",
            "uinta_setting",
            "uinta_trait",
            "uinta_user",
            "uinta_template_data"
        };
        
        // UNION ALL keeps each table's count even when two are equal. UNION would merge equal
        // counts into one row and lose them from the sum: tables with 4 and 4 rows must sum to 8,
        // not 4.
        sb.AppendLine(string.Join(" UNION ALL\n", subquerryTables.Select(x => "Select Count(*) as row_count from " + x)));
        sb.AppendLine(")");
        
        return sb.ToString();
    }
}

#nullable enable
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.TraitData;
using TraitValueTypes = DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.GeoPackage;

public class GeoPackageDataStorage : GenericSqliteDataStorage
{
    // The synthetic trait Id prefix for media relation traits. SQLite columns can't start with digits,
    // so this can never collide with a real property column name.
    private const string SyntheticMediaColumnPrefix = "__rte_media__";

    /// <summary>
    /// Cached gpkg_contents rows, loaded in FindAvailableTables and appended to as tables are
    /// created; InsertTableOfContentsRow creates the SQL table when this is null or empty.
    /// </summary>
    private List<GeoPackageTable>? _gpkgContents;
    /// <summary>
    /// Cached gpkg_geometry_columns rows; stays null if reading them failed, in which case
    /// ConvertColumnTypeToDataType uses the base mapping for every column and
    /// AddGeoPackageGeometryColumn creates the table.
    /// </summary>
    private List<GeoPackageGeometryColumn>? _gpkgColumns;
    /// <summary>
    /// Keyed by base table name, holding at most one relation per base table; ConvertToRecord looks
    /// it up by record type id, and DiscoverMediaRelations rebuilds it on each discovery.
    /// </summary>
    private readonly Dictionary<string, GeoPackageMediaRelation> _mediaRelations = new();
    /// <summary>
    /// Synthetic attachment record type traits under the same base table keys as _mediaRelations;
    /// both are filled together during media relation discovery.
    /// </summary>
    private readonly Dictionary<string, RecordTypeTrait> _mediaTraits = new();

    public GeoPackageDataStorage(ILogger logger, IGeospatialDataConverter converter)
        : base(logger, converter)
    { }

    /// <summary>
    /// Until FindAvailableTables has read gpkg_contents this returns null despite its non-nullable
    /// type.
    /// </summary>
    public IReadOnlyList<GeoPackageTable> Contents => _gpkgContents!;

    // When a target CRS has been established (either detected from a foreign file or chosen
    // explicitly), features are always exported in that CRS. Otherwise fall back to WGS84.
    private int ExportSrid => GeospatialConverter.TargetSrid ?? GeoPackageConstants.Wgs84Srid;

    /// <summary>
    /// The GeoPackage defaults are written after the base setup, on the same connection.
    /// </summary>
    protected override async Task OnInitializeCreate()
    {
        await base.OnInitializeCreate();
        await WriteGeopackageDefaults(Connections.Connection);
    }

    /// <summary>
    /// Runs every statement between BEGIN and END so the metadata tables and the spatial reference
    /// rows are written as one transaction. The CREATE statements use IF NOT EXISTS but the INSERTs
    /// do not, so on a file that already holds srs_id 0, -1 or 4326 the inserts hit the srs_id
    /// primary key and sqlite-net throws SQLiteException.
    /// </summary>
    internal async Task WriteGeopackageDefaults(SQLiteAsyncConnection connection)
    {
        var commands = new List<string>()
        {
            "BEGIN;",
            // For 1.2
            "PRAGMA application_id = 1196444487",
            "PRAGMA user_version = 10200",
            // gpkg_contents definition (Version 1.0)
            "CREATE TABLE IF NOT EXISTS gpkg_contents (\r\n  table_name TEXT NOT NULL PRIMARY KEY,\r\n  data_type TEXT NOT NULL,\r\n  identifier TEXT UNIQUE,\r\n  description TEXT DEFAULT '',\r\n  last_change DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ','now')),\r\n  min_x DOUBLE,\r\n  min_y DOUBLE,\r\n  max_x DOUBLE,\r\n  max_y DOUBLE,\r\n  srs_id INTEGER,\r\n  CONSTRAINT fk_gc_r_srs_id FOREIGN KEY (srs_id) REFERENCES gpkg_spatial_ref_sys(srs_id)\r\n)",
            // gpkg_spatial_ref_sys definition (Version 1.2)
            "CREATE TABLE IF NOT EXISTS gpkg_spatial_ref_sys ( srs_name TEXT NOT NULL, srs_id INTEGER NOT NULL PRIMARY KEY, organization TEXT NOT NULL, organization_coordsys_id INTEGER NOT NULL, definition  TEXT NOT NULL, description TEXT )",
            // gpkg_geometry_columns definition (Version 1.0)
            "CREATE TABLE IF NOT EXISTS gpkg_geometry_columns ( table_name TEXT NOT NULL, column_name TEXT NOT NULL, geometry_type_name TEXT NOT NULL, srs_id INTEGER NOT NULL, z TINYINT NOT NULL, m TINYINT NOT NULL, CONSTRAINT pk_geom_cols PRIMARY KEY (table_name, column_name), CONSTRAINT fk_gc_tn FOREIGN KEY (table_name) REFERENCES gpkg_contents(table_name), CONSTRAINT fk_gc_srs FOREIGN KEY (srs_id) REFERENCES gpkg_spatial_ref_sys (srs_id) )",
            // 1.2 Requirement 11: Table gpkg_spatial_ref_sys must contain records with
            // these values in the srs_id column: -1, 0 and 4326
            // srs_id 0
            "INSERT INTO gpkg_spatial_ref_sys ( srs_name,srs_id,organization,organization_coordsys_id,definition,description) VALUES ('Undefined geographic SRS',0,'NONE',0,'undefined','undefined geographic coordinate reference system');",
            // srs_id -1
            "INSERT INTO gpkg_spatial_ref_sys ( srs_name,srs_id,organization,organization_coordsys_id,definition,description) VALUES ('Undefined cartesian SRS',-1,'NONE',-1,'undefined','undefined cartesian coordinate reference system');",
            // wgs84
            "INSERT INTO gpkg_spatial_ref_sys ( srs_name,srs_id,organization,organization_coordsys_id,definition,description) VALUES ('WGS 84 geodetic',4326,'EPSG',4326,'GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563,AUTHORITY[\"EPSG\",\"7030\"]],AUTHORITY[\"EPSG\",\"6326\"]],PRIMEM[\"Greenwich\",0,AUTHORITY[\"EPSG\",\"8901\"]],UNIT[\"degree\",0.0174532925199433,AUTHORITY[\"EPSG\",\"9122\"]],AUTHORITY[\"EPSG\",\"4326\"]]','longitude/latitude coordinates in decimal degrees on the WGS 84 spheroid');",
        };

        // Statements run one at a time in list order; BEGIN must come first so every later
        // statement joins its transaction.
        foreach (var command in commands)
        {
            await connection.ExecuteAsync(command).ConfigureAwait(false);
        }

        // When the export CRS is not WGS84, also write the projected CRS to gpkg_spatial_ref_sys
        // so any geometry columns are valid per the GeoPackage spec.
        if (GeospatialConverter.TargetSrid is int targetSrid && targetSrid != GeoPackageConstants.Wgs84Srid)
        {
            // If the converter returns no CRS description the projected row is skipped, while
            // contents and geometry column rows still use ExportSrid, which is based on TargetSrid
            // alone.
            var crsInfo = await GeospatialConverter.GetTargetSridWkt();
            if (crsInfo is not null)
            {
                // Values are bound as parameters; organization is always EPSG, and the SRID is
                // also written as organization_coordsys_id.
                await connection.ExecuteAsync(
                    "INSERT INTO gpkg_spatial_ref_sys (srs_name,srs_id,organization,organization_coordsys_id,definition,description) VALUES (?,?,?,?,?,?)",
                    crsInfo.Name, crsInfo.SRID, "EPSG", crsInfo.SRID, crsInfo.WKT, "").ConfigureAwait(false);
            }
        }

        // Commits the transaction opened by the first statement in the list.
        await connection.ExecuteAsync("END;").ConfigureAwait(false);
    }

    /// <summary>
    /// Reads gpkg_geometry_columns first, tolerating its absence, so that the
    /// ConvertColumnTypeToDataType override can see it during the discovery that follows. A
    /// database without gpkg_contents is rejected with InvalidOperationException. Otherwise each
    /// contents row is reconciled with its record type, RecordTables is replaced, and media
    /// relations are discovered last because they rewrite RecordTables again. The base table map is
    /// returned unchanged.
    /// </summary>
    protected override async Task<IReadOnlyDictionary<string, IReadOnlyList<ColumnInfo>>> FindAvailableTables(GenericSqliteConnection connections)
    {
        try
        {
            // A missing table makes the query throw SQLiteException, which is logged and leaves
            // _gpkgColumns null.
            _gpkgColumns = await connections.Table<GeoPackageGeometryColumn>().ToListAsync();
        }
        catch (SQLiteException ex)
        {
            Logger.LogWarning(ex, "Failed to find geo-package geometry columns");
        }

        var tables = await base.FindAvailableTables(connections);
        if (tables.ContainsKey("gpkg_contents"))
        {
            _gpkgContents = await connections.Table<GeoPackageTable>().ToListAsync();
            if (_gpkgContents == null)
            {
                Logger.LogError("No GeoPackage contents table found");
                throw new InvalidOperationException("GeoPackage must contain a gpkg_contents table");
            }

            var tableInfo = new Dictionary<string, TableInfo>();
            // Rows with a null table name are skipped; every other row produces one entry in the
            // new map, keyed by its table name.
            foreach (var row in _gpkgContents)
            {
                if (row.TableName is not null)
                {
                    // Try to find the table info. Prefer to use tables already loaded since they'll have RecordTypeIds
                    // already set. Otherwise, it will rebuild the record type information and try to guess the ids.
                    TableInfo updatedTableInfo;
                    if (RecordTables.ContainsKey(row.TableName))
                    {
                        updatedTableInfo = RecordTables[row.TableName];
                    }
                    else
                    {
                        // SqlTables must list every table named in gpkg_contents, otherwise this
                        // indexer fails for the unknown name.
                        updatedTableInfo = await ToTableInfo(row.TableName, SqlTables![row.TableName]);
                    }

                    // Update the record type in cache and backing storage if:
                    //  1. There is benefit from it to do so
                    //  2. It can be updated (not readonly)
                    // No need to update the schema version since any update already reflects into the newest schema version.
                    if (!updatedTableInfo.RecordType.IsActive ||
                        updatedTableInfo.RecordType.Name != row.Identifier ||
                        updatedTableInfo.RecordType.MetaData?.Srid != row.SrsId ||
                        updatedTableInfo.RecordType.Description != row.Description)
                    {
                        // Record types and table infos are records, so each `with` below builds a
                        // new instance, and only the new map assigned later makes the change
                        // visible.
                        var updatedRecordType = updatedTableInfo.RecordType;
                        // Only a positive srs_id is copied into the metadata; 0 and -1, the
                        // undefined systems, leave the existing metadata untouched.
                        if (row.SrsId > 0)
                        {
                            var recordTypeMetaData = updatedRecordType.MetaData ?? new RecordTypeMetaData();
                            updatedRecordType = updatedRecordType with { MetaData = recordTypeMetaData with { Srid = row.SrsId } };
                            updatedTableInfo = updatedTableInfo with { RecordType = updatedRecordType };
                        }

                        // On a read-only connection the adjusted record type is used in memory
                        // only and is not persisted.
                        if (!connections.IsReadonly)
                        {
                            Logger.LogDebug($"Updating record type {updatedRecordType.Id} based on GeoPackage contents");
                            await Update(updatedRecordType);
                        }
                    }

                    tableInfo[row.TableName] = updatedTableInfo;
                }
            }

            // Keep record type tables that are not represented in gpkg_contents
            // (and therefore weren't picked up by the loop above).
            foreach (var existing in RecordTables)
            {
                // The check is against SqlTables, so entries whose key is not a SQL table are
                // carried over unchanged, while SQL tables that are absent from gpkg_contents are
                // dropped from the map.
                if (SqlTables?.ContainsKey(existing.Key) != true)
                {
                    tableInfo[existing.Key] = existing.Value;
                }
            }

            // Replacing the whole map here means DiscoverMediaRelations starts from the
            // contents-based view.
            RecordTables = tableInfo;
            Logger.LogDebug($"Found GeoPackage contents table with {RecordTables.Count} tables");

            await DiscoverMediaRelations(connections);
        }
        else
        {
            throw new InvalidOperationException("No GeoPackage contents table found. Database is not a valid GeoPackage format");
        }

        return tables;
    }

    /// <summary>
    /// Reads the related tables extension rows named media and, for each usable one, records the
    /// relation, gives the base table a synthetic attachments trait and removes the media and
    /// mapping tables from the record types. Both dictionaries are cleared first so that a repeated
    /// discovery keeps no stale relations. RecordTables is only replaced when at least one relation
    /// was accepted, so removals made only for duplicate relations are discarded.
    /// </summary>
    private async Task DiscoverMediaRelations(GenericSqliteConnection connections)
    {
        _mediaRelations.Clear();
        _mediaTraits.Clear();

        // Without the gpkgext_relations table there are no media relations, and RecordTables is
        // left unchanged.
        if (SqlTables?.ContainsKey("gpkgext_relations") != true)
        {
            return;
        }

        List<GeoPackageExtRelation> relations;
        try
        {
            // sqlite-net translates the Where expression into SQL, so only media relations are
            // read.
            relations = await connections.Table<GeoPackageExtRelation>()
                .Where(r => r.RelationName == "media")
                .ToListAsync();
        }
        catch (SQLiteException ex)
        {
            Logger.LogWarning(ex, "Failed to read the GeoPackage related tables extension relations");
            return;
        }

        // Work on a copy so the mapping tables can be hidden as record types without mutating the
        // collection being read by this method's callers.
        var updatedTables = new Dictionary<string, TableInfo>(RecordTables);
        foreach (var extRelation in relations)
        {
            if (extRelation.BaseTableName is null || extRelation.RelatedTableName is null || extRelation.MappingTableName is null)
            {
                continue;
            }

            // A relation is used only when its base table is a known record type and both the
            // media and the mapping tables exist in SQLite.
            if (!RecordTables.TryGetValue(extRelation.BaseTableName, out var baseTableInfo) ||
                SqlTables?.ContainsKey(extRelation.RelatedTableName) != true ||
                SqlTables?.ContainsKey(extRelation.MappingTableName) != true)
            {
                Logger.LogWarning($"Ignoring media relation for {extRelation.BaseTableName}. The base, media or mapping table does not exist");
                continue;
            }

            // Only the first media relation per base table is kept; the media and mapping tables
            // of later relations are still removed from the record types.
            if (_mediaRelations.ContainsKey(extRelation.BaseTableName))
            {
                Logger.LogWarning($"Base table {extRelation.BaseTableName} has more than one media relation; ignoring the extra relation to {extRelation.RelatedTableName}");
                updatedTables.Remove(extRelation.RelatedTableName);
                updatedTables.Remove(extRelation.MappingTableName);
                continue;
            }

            // The filename column is optional and is matched case-insensitively; it decides
            // whether the media queries select it or generate a name from the table and row id.
            var hasFilenameColumn = SqlTables![extRelation.RelatedTableName].Any(c => string.Equals(c.Name, "filename", StringComparison.OrdinalIgnoreCase));
            var relation = new GeoPackageMediaRelation(extRelation.BaseTableName, extRelation.RelatedTableName, extRelation.MappingTableName, hasFilenameColumn);
            _mediaRelations[extRelation.BaseTableName] = relation;
            // Built from the RecordTables entry; each base table reaches this line at most once
            // because of the duplicate check above.
            updatedTables[extRelation.BaseTableName] = AddSyntheticAttachmentTrait(baseTableInfo, relation);

            // Related tables that have table entries should not be exposed as separate RTE record types.
            updatedTables.Remove(extRelation.RelatedTableName);
            updatedTables.Remove(extRelation.MappingTableName);
        }

        if (_mediaRelations.Count > 0)
        {
            RecordTables = updatedTables;
            Logger.LogInformation($"Found {_mediaRelations.Count} GeoPackage media relations");
        }
    }

    /// <summary>
    /// Creates an Attachment trait and its record type trait, both bound to this storage and
    /// tracked in the cache, and appends them to the table's columns. For record type id R and
    /// media table photos, the trait id is __rte_media__photos and the record type trait id is
    /// R.__rte_media__photos. The appended column is added only to the in-memory Columns list; this
    /// method creates nothing in SQLite.
    /// </summary>
    private TableInfo AddSyntheticAttachmentTrait(TableInfo tableInfo, GeoPackageMediaRelation relation)
    {
        // The synthetic attachment trait lets the driver return a real attachment entity when the driver
        // reads the base feature table. The raw media row ids are provided by the driver because RTE does
        // not know the external related-media table schema.
        var syntheticTrait = new Trait(
            "Attachments",
            DataType.Attachment,
            null,
            null,
            SyntheticMediaColumnPrefix + relation.MediaTable)
        { Storage = this };
        Cache.TrackDomainObject(syntheticTrait, this);

        var syntheticRecordTypeTrait = new RecordTypeTrait(
            tableInfo.RecordType,
            syntheticTrait,
            null,
            $"{tableInfo.RecordType.Id}.{syntheticTrait.Id}")
        { Storage = this };
        Cache.TrackDomainObject(syntheticRecordTypeTrait, this);
        // Stored under the base table name so that ConvertToRecord can find it from the record
        // type id.
        _mediaTraits[relation.BaseTable] = syntheticRecordTypeTrait;

        var syntheticColumn = new ColumnInfo(-1, SyntheticMediaColumnPrefix + relation.MediaTable, "ATTACHMENT", false, null, false);
        return tableInfo with {
            Columns = tableInfo.Columns.Append(new TraitInfo(syntheticTrait, syntheticColumn, syntheticRecordTypeTrait)).ToList()
        };
    }

    /// <summary>
    /// Builds the base record, fills in missing attachment ids, then, for a record type with a
    /// media relation, adds an attachments value listing the related media rows. Media are looked
    /// up only when the record has no value for the synthetic trait yet, and a record with no
    /// related rows is returned without it. The mapping lookup uses the row id that IdConventions
    /// derives from the record.
    /// </summary>
    internal override async Task<Record> ConvertToRecord(JObject row, RecordType recordType, IReadOnlyCollection<RecordTypeTrait> recordTypeTraits)
    {
        var record = await base.ConvertToRecord(row, recordType, recordTypeTraits);
        record = await ResolveExportedAttachmentIds(record);

        if (!_mediaRelations.TryGetValue(recordType.Id, out var relation) ||
            !_mediaTraits.TryGetValue(recordType.Id, out var mediaTrait) ||
            record.CachedTraitData?.ContainsKey(mediaTrait) == true)
        {
            return record;
        }

        var attachments = await FindRelatedMedia(relation, IdConventions.GetRowIdFromRecord(record));
        if (attachments.Length == 0)
        {
            return record;
        }

        // The trait's text value joins the attachment names with a comma and a space, e.g. "a.jpg,
        // b.jpg" for two media rows.
        var fileNames = string.Join(", ", attachments.Select(a => a.Name));
        var traitData = new AttachmentTraitData(
            mediaTrait.Trait,
            fileNames,
            IdConventions.GetTraitDataId(record.Id, mediaTrait),
            attachments)
        { Storage = this };
        // A new dictionary is built instead of changing the record's own, then the new record copy
        // is tracked again and its trait data cached.
        var cachedTraitData = new Dictionary<RecordTypeTrait, TraitDataBase>(record.CachedTraitData ?? new Dictionary<RecordTypeTrait, TraitDataBase>())
        {
            [mediaTrait] = traitData
        };
        record = record with { CachedTraitData = cachedTraitData };
        Cache.TrackDomainObject(record, this);
        EnsureRecordTraitDataCached(record);
        return record;
    }

    // Attachments without an id get the id of the exported attachment row of the record with the
    // same file name.
    private async Task<Record> ResolveExportedAttachmentIds(Record record)
    {
        if (!HasAttachmentTable || record.CachedTraitData is null)
        {
            return record;
        }

        // Only attachment values with at least one empty id trigger the database query; Values is
        // dereferenced without a null check.
        var unresolved = record.CachedTraitData
            .Where(t => t.Value is AttachmentTraitData av && av.Values!.Any(a => string.IsNullOrEmpty(a.Id)))
            .ToList();
        if (unresolved.Count == 0)
        {
            return record;
        }

        // One query per record serves all unresolved traits; since ids are dequeued from shared
        // queues, each exported row id goes to at most one attachment across every trait of the
        // record.
        var idsByName = await FindExportedAttachmentIds(record.Id);
        if (idsByName.Count == 0)
        {
            Logger.LogWarning("No exported attachment rows for record {RecordId}; its attachment file names cannot be matched to attachment data", record.Id);
            return record;
        }

        var cachedTraitData = new Dictionary<RecordTypeTrait, TraitDataBase>(record.CachedTraitData);
        // Example: attachments a.jpg, a.jpg and b.jpg with exported rows a.jpg→[7, 9] and no b.jpg
        // row get ids 7, 9 and none, so one attachment is logged as unmatched.
        foreach (var (trait, value) in unresolved)
        {
            var attachmentTraitData = (AttachmentTraitData)value;
            var attachments = attachmentTraitData.Values!.Select(a => ResolveAttachmentId(a, idsByName)).ToArray();
            var unmatched = attachments.Count(a => string.IsNullOrEmpty(a.Id));
            if (unmatched > 0)
            {
                Logger.LogWarning(
                    "{Count} of {Total} attachments on {RecordId} {TraitName} have no matching exported attachment row: {Names}",
                    unmatched, attachments.Length, record.Id, trait.Trait.Name,
                    string.Join(", ", attachments.Where(a => string.IsNullOrEmpty(a.Id)).Select(a => a.Name)));
            }

            // The mutable copy swaps in the resolved values and is turned back into an immutable
            // value bound to this storage.
            var resolved = new MutableAttachmentTraitData(attachmentTraitData) { Values = attachments }.ToImmutableObject();
            resolved.Storage = this;
            cachedTraitData[trait] = resolved;
        }

        record = record with { CachedTraitData = cachedTraitData };
        Cache.TrackDomainObject(record, this);
        EnsureRecordTraitDataCached(record);
        return record;
    }

    /// <summary>
    /// Leaves an attachment unchanged when it already has an id or its name has no queued id left;
    /// otherwise takes the next id in query order, consuming it from the shared queue. Names are
    /// matched with the dictionary's default, case-sensitive comparer.
    /// </summary>
    private static AttachmentInfo ResolveAttachmentId(AttachmentInfo attachment, Dictionary<string, Queue<string>> idsByName)
    {
        if (string.IsNullOrEmpty(attachment.Id) &&
            idsByName.TryGetValue(attachment.Name, out var ids) &&
            ids.Count > 0)
        {
            return attachment with { Id = ids.Dequeue() };
        }

        return attachment;
    }

    // Finds the exported attachment table rows belonging to the given record, grouped by file name.
    // Several attachments can share a file name, so each name maps to a queue of the row ids to pair
    // with attachments of that name in order.
    private async Task<Dictionary<string, Queue<string>>> FindExportedAttachmentIds(string recordId)
    {
        var idsByName = new Dictionary<string, Queue<string>>();
        // Rows come back in [index] order, so queued ids pair with same-named attachments in their
        // stored order; the record id is bound as a parameter.
        var rows = await ExecuteQuery(
            "SELECT [id] AS id, [name] AS name FROM [uinta_attachment] WHERE [recordId] = $recordId ORDER BY [index]",
            new Dictionary<string, object?> { ["$recordId"] = recordId },
            MasterTable,
            default);
        foreach (var row in rows)
        {
            var id = row["id"]?.Value<string>();
            var name = row["name"]?.Value<string>();
            // Rows missing an id or a name are skipped, so the attachments that would match them
            // stay without an id.
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
            {
                if (!idsByName.TryGetValue(name, out var queue))
                {
                    queue = new Queue<string>();
                    idsByName[name] = queue;
                }

                queue.Enqueue(id);
            }
        }

        return idsByName;
    }

    /// <summary>
    /// Joins the mapping table to the media table on related_id and returns one attachment for each
    /// mapping row of the base row, so a media row mapped twice appears twice. Table names come
    /// from the discovered relation and are bracket-quoted; only the base row id is bound. Each id
    /// encodes the media table and row id so that HasAttachment and LookupAttachment can route it
    /// back.
    /// </summary>
    private async Task<AttachmentInfo[]> FindRelatedMedia(GeoPackageMediaRelation relation, long baseRowId)
    {
        var filenameColumn = relation.HasFilenameColumn ? ", m.[filename] AS filename" : string.Empty;
        var query = $"SELECT m.[id] AS media_id{filenameColumn} "
                  + $"FROM [{relation.MappingTable}] map "
                  + $"JOIN [{relation.MediaTable}] m ON m.[id] = map.[related_id] "
                  + $"WHERE map.[base_id] = $baseId";
        var rows = await ExecuteQuery(query, new Dictionary<string, object?> { ["$baseId"] = baseRowId }, MasterTable, default);

        var attachments = new List<AttachmentInfo>();
        foreach (var row in rows)
        {
            // Rows whose media id is missing or not an integer are skipped.
            if (!row.TryGetValue("media_id", out var mediaIdToken) || mediaIdToken.Type != JTokenType.Integer)
            {
                continue;
            }

            var mediaRowId = mediaIdToken.ToObject<long>();
            string? filename = null;
            if (row.TryGetValue("filename", out var filenameToken) && filenameToken.Type == JTokenType.String)
            {
                filename = filenameToken.Value<string>();
            }

            // Without a filename column or a string filename the name becomes the media table and
            // row id, e.g. "photos 12".
            attachments.Add(new AttachmentInfo(
                GeoPackageMediaAttachmentId.Encode(relation.MediaTable, mediaRowId),
                filename ?? $"{relation.MediaTable} {mediaRowId}"));
        }

        return attachments.ToArray();
    }

    /// <summary>
    /// Ids that don't parse as media ids go to the base storage. A media id naming a table outside
    /// the discovered relations, or arriving with no connection, is reported missing; otherwise the
    /// media row is counted by id.
    /// </summary>
    public override async Task<bool> HasAttachment(string attachmentId)
    {
        if (!GeoPackageMediaAttachmentId.TryParse(attachmentId, out var mediaTable, out var mediaRowId))
        {
            return await base.HasAttachment(attachmentId);
        }

        if (!IsKnownMediaTable(mediaTable) || Connections == null)
        {
            return false;
        }

        var count = await Connections.ExecuteScalarAsync<long>($"SELECT count(*) FROM [{mediaTable}] WHERE [id] = ?", mediaRowId);
        return count > 0;
    }

    /// <summary>
    /// Ids that don't parse as media ids go to the base lookup. Media ids are served from the media
    /// table's data, content_type and optional filename columns on a separate connection to
    /// ActiveDatabasePath, which the finally block closes. A missing row or null data yields null.
    /// </summary>
    protected override async Task<Attachment?> LookupAttachment(string id)
    {
        if (!GeoPackageMediaAttachmentId.TryParse(id, out var mediaTable, out var mediaRowId))
        {
            return await base.LookupAttachment(id);
        }

        if (!IsKnownMediaTable(mediaTable))
        {
            Logger.LogWarning($"Attachment {id} does not reference a known media table");
            return null;
        }

        // First finds a match because IsKnownMediaTable has just confirmed one; if several
        // relations share this media table, the first one's filename flag is used.
        var relation = _mediaRelations.Values.First(r => r.MediaTable == mediaTable);
        var filenameColumn = relation.HasFilenameColumn ? ", [filename] AS Filename" : string.Empty;
        var connection = new SQLiteAsyncConnection(ActiveDatabasePath, storeDateTimeAsTicks: true);
        try
        {
            var rows = await connection.QueryAsync<MediaRow>($"SELECT [data] AS Data, [content_type] AS ContentType{filenameColumn} FROM [{mediaTable}] WHERE [id] = ?", mediaRowId);
            var row = rows.FirstOrDefault();
            if (row?.Data == null)
            {
                return null;
            }

            var fileName = row.Filename ?? $"{mediaTable} {mediaRowId}";
            var info = new AttachmentInfo(id, fileName);
            return new Attachment(info, string.Empty, 0, row.Data, fileName, row.ContentType, default);
        }
        finally
        {
            await connection.CloseAsync();
        }
    }

    private bool IsKnownMediaTable(string mediaTable)
        => _mediaRelations.Values.Any(r => r.MediaTable == mediaTable);

    /// <summary>
    /// Target type of the sqlite-net query in LookupAttachment; its property names match the column
    /// aliases in that SELECT, which is how the columns are mapped.
    /// </summary>
    private class MediaRow
    {
        public byte[]? Data { get; set; }

        public string? ContentType { get; set; }

        public string? Filename { get; set; }
    }

    /// <summary>
    /// A column listed in gpkg_geometry_columns for this table is geospatial whatever its SQL type,
    /// and its geometry type name, upper-cased, picks the value type. The four multi and collection
    /// names all become MultiGeometry; any other name, including GEOMETRY, gives a geospatial type
    /// with no value type. Unlisted columns use the base mapping.
    /// </summary>
    protected override (DataType? type, int? valueType) ConvertColumnTypeToDataType(string tableName, ColumnInfo columnInfo)
    {
        var geoPackageColumn = _gpkgColumns?.FirstOrDefault(c => c.TableName == tableName && c.ColumnName == columnInfo.Name);
        if (geoPackageColumn is not null)
        {
            var geoType = geoPackageColumn.GeometryTypeName?.ToUpperInvariant();
            switch (geoType)
            {
                case "POINT":
                    return (DataType.GeoSpatial, (int) TraitValueTypes.GeoSpatialValueTypes.Point);
                case "LINESTRING":
                    return (DataType.GeoSpatial, (int) TraitValueTypes.GeoSpatialValueTypes.Line);
                case "POLYGON":
                    return (DataType.GeoSpatial, (int) TraitValueTypes.GeoSpatialValueTypes.Polygon);
                case "MULTIPOINT":
                case "MULTILINESTRING":
                case "MULTIPOLYGON":
                case "GEOMETRYCOLLECTION":
                    return (DataType.GeoSpatial, (int) TraitValueTypes.GeoSpatialValueTypes.MultiGeometry);
                default:
                    Logger.LogWarning("Unexpected geopackage column geometry type: " + geoPackageColumn.GeometryTypeName);
                    return (DataType.GeoSpatial, null);
            }
        }
        else
        {
            return base.ConvertColumnTypeToDataType(tableName, columnInfo);
        }
    }

    /// <summary>
    /// The base table creation, the gpkg_contents row and, for a geospatial table, the geometry
    /// column row run in one transaction that is started or joined here. Only the first geospatial
    /// trait in columns is registered as the geometry column.
    /// </summary>
    protected override async Task<TableInfo> InsertTable(RecordType recordType, params RecordTypeTrait[] columns)
    {
        TableInfo? tableInfo = null;
        await Connections.StartOrContinueTransaction(async () =>
        {
            tableInfo = await base.InsertTable(recordType, columns);
            var isGeoSpatial = columns.Any(t => t.Trait.DataType == DataType.GeoSpatial);

            // "Insert" the matching row of contents
            await InsertTableOfContentsRow(tableInfo.RecordType, isGeoSpatial);

            // Handle Geospatial - there is only one per table
            if (isGeoSpatial)
            {
                await AddGeoPackageGeometryColumn(columns.First(c => c.Trait.DataType == DataType.GeoSpatial));
            }
        });
        return tableInfo!;
    }

    /// <summary>
    /// The test is greater than one, so a single entry with this name, which may be this record
    /// type itself, is not a conflict. Example: a second record type named Roads with reserved name
    /// Roads_2 gets identifier Roads_2; if the reserved name is null or is already used as a name
    /// or reserved name by two entries, the record type id is used.
    /// </summary>
    private async Task InsertTableOfContentsRow(RecordType recordType, bool isGeoSpatial)
    {
        // If other RTEs already have the same name, there would be a conflict in gpkg_contents, so use the alternate name if that is the case.
        var nameConflicts = RecordTables.Select(t => t.Value.RecordType.Name).Count(r => r == recordType.Name);
        var identifier = recordType.Name;
        if (nameConflicts > 1)
        {
            // If there is no alternate name or it already has a conflict, just fall back to using the ID directly
            if (recordType.ReservedName == null ||
                RecordTables.Select(t => (t.Value.RecordType.Name, t.Value.RecordType.ReservedName))
                    .Count(r => r.Name == recordType.ReservedName || r.ReservedName == recordType.ReservedName) > 1)
            {
                identifier = recordType.Id;
            }
            else
            {
                identifier = recordType.ReservedName;
            }
        }

        // Create the new contents row
        // last_change is in ISO 8601 format with precision to millisecond trailing Z.
        // N.B. milliseconds get dropped by SQLite-net so we pass the entire date in ISO format we want to keep.
        var newContents = new GeoPackageTable
        {
            TableName = recordType.Id,
            DataType = isGeoSpatial ? "features" : "attributes",
            LastChange = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            SrsId = isGeoSpatial ? ExportSrid : 0,
            Identifier = identifier,
            Description = recordType.Description
        };
        // When the cache is empty or missing, sqlite-net creates the gpkg_contents table first;
        // CreateTableAsync keeps the rows of a table that already exists.
        if (_gpkgContents == null || _gpkgContents.Count == 0)
        {
            // Since it can be null, if it is the first one, create the table first
            Logger.LogInformation("Creating geopackage contents table");
            await Connections.Connection.CreateTableAsync<GeoPackageTable>();
        }

        if (_gpkgContents == null)
        {
            // Should not actually happen
            _gpkgContents = new List<GeoPackageTable>();
        }

        _gpkgContents.Add(newContents);

        // table_name is the primary key, so inserting again for the same table overwrites the row,
        // while the cached list gains a second entry.
        await Connections.InsertOrReplaceAsync(newContents);
    }

    /// <summary>
    /// The converter's WKB conversion is tried first; the base conversion runs only if it returns
    /// false, and its out value then replaces the converter's.
    /// </summary>
    protected override bool TryConvertGeoSpatialValueToWkb(GeoSpatialTraitData traitData, out byte[]? wkb)
    {
        return GeospatialConverter.TryConvertToWkb(traitData, out wkb)
            || base.TryConvertGeoSpatialValueToWkb(traitData, out wkb);
    }

    internal override object? ConvertTraitDataValueToSqlParameter(Record record, TraitDataEntity value)
    {
        // SQLite has no native datetime storage, so datetimes are written as ISO 8601 text.
        // Date-only values are written without a time part.
        if (value.DataType == DataType.DateTime && value.HasValues)
        {
            var traitDateTime = record.CachedTraitData?.Values.OfType<DateTimeTraitData>()
                .FirstOrDefault(t => t.Id == value.Id);
            if (traitDateTime != null && traitDateTime.ValuesCount == 1)
            {
                // A date-only value is formatted in its own offset, without converting to UTC, as
                // yyyy-MM-dd. A value with no value type and a millisecond of exactly 444 is also
                // written this way.
                if ((traitDateTime.ValueType == TraitValueTypes.DateTimeValueTypes.Default
                     || (traitDateTime.Value.Millisecond == 444 && traitDateTime.ValueType == null)))
                {
                    return traitDateTime.Value.ToString("yyyy-MM-dd");
                }

                // Any other single datetime is written as UTC to the second via the "s" format,
                // followed by three digits of milliseconds and Z.
                return $"{traitDateTime.Value.UtcDateTime:s}.{traitDateTime.Value:fff}Z";
            }

            // Without cached trait data, a single raw value above 9,999,999 is treated as
            // unix epoch milliseconds.
            var rawValues = value.GetValues().OfType<long>().ToArray();
            if (rawValues.Length == 1 && rawValues[0] > 9999999)
            {
                var dto = DateTimeOffset.FromUnixTimeMilliseconds(rawValues[0]);
                return $"{dto.UtcDateTime:s}.{dto.UtcDateTime:fff}Z";
            }
        }

        // Blob trait data is written as its raw bytes.
        if (value.DataType == DataType.Blob && value.HasValues)
        {
            var traitBlob = record.CachedTraitData?.Values.OfType<BlobTraitData>()
                .FirstOrDefault(t => t.Id == value.Id);
            // Only a single non-null blob is written as bytes; anything else falls through to the
            // base conversion.
            if (traitBlob is { ValuesCount: 1, Value: not null })
            {
                return traitBlob.Value;
            }
        }

        // Attachments are written as a JSON array of their file names.
        if (value.DataType == DataType.Attachment && value.HasValues && !value.Deleted)
        {
            // Deleted values, and values without any non-empty name, fall through to the base
            // conversion. Example: names a.jpg and "" are written as ["a.jpg"].
            var fileNames = GetAttachmentFileNames(value);
            if (fileNames.Length > 0)
            {
                return JsonConvert.SerializeObject(fileNames);
            }
        }

        return base.ConvertTraitDataValueToSqlParameter(record, value);
    }

    // Reads the non-empty attachment file names from the trait's JSON values.
    private string[] GetAttachmentFileNames(TraitDataEntity value)
    {
        try
        {
            // Malformed JSON is logged and yields an empty array, which makes the caller fall back
            // to the base conversion; null entries and empty names are filtered out.
            var values = JsonConvert.DeserializeObject<AttachmentInfo[]>(value.ValuesArrayJson);
            return values?
                .Where(a => !string.IsNullOrEmpty(a?.Name))
                .Select(a => a!.Name!)
                .ToArray() ?? Array.Empty<string>();
        }
        catch (JsonException ex)
        {
            Logger.LogWarning(ex, "Failed to read the attachment values of {TraitId} while exporting", value.TraitId);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Registers the trait's column in gpkg_geometry_columns with the export SRID, Z allowed and M
    /// not. The table is created only when the cache is null; InsertOrReplace then overwrites any
    /// row with the same table and column. ToGeometryTypeName throws for value types outside its
    /// switch, before anything is written.
    /// </summary>
    private async Task AddGeoPackageGeometryColumn(RecordTypeTrait geoColumn)
    {
        var column = new GeoPackageGeometryColumn()
        {
            SrsId = ExportSrid,
            Z = 1, // By default, allow Z in Geometry
            ColumnName = IdConventions.ToColumnName(geoColumn.Trait),
            GeometryTypeName = ToGeometryTypeName((TraitValueTypes.GeoSpatialValueTypes?) geoColumn.Trait.ValueType),
            M = 0,
            TableName = geoColumn.RecordTypeId,
        };
        if (_gpkgColumns == null)
        {
            // Create the table the first time
            await Connections.Connection.CreateTableAsync<GeoPackageGeometryColumn>();
        }
        await Connections.InsertOrReplaceAsync(column);
        if (_gpkgColumns == null)
        {
            // Should not actually happen
            _gpkgColumns = new List<GeoPackageGeometryColumn>();
        }
        _gpkgColumns.Add(column);
    }

    /// <summary>
    /// After the base adds the column, a geospatial trait is registered only if its table has no
    /// geometry column yet. The contents row is then created as a features row, or an existing row
    /// is switched to features with the export SRID, both in SQLite and in the cached row. Later
    /// geospatial traits on the same table get a SQL column but no metadata row.
    /// </summary>
    protected override async Task AlterTableToInsertRecordTypeTrait(RecordTypeTrait recordTypeTrait)
    {
        await base.AlterTableToInsertRecordTypeTrait(recordTypeTrait);

        // If we added a geometry column, record that in the other tables
        if (recordTypeTrait.Trait.DataType == DataType.GeoSpatial)
        {
            if (_gpkgColumns == null || _gpkgColumns.All(c => c.TableName != recordTypeTrait.RecordTypeId))
            {
                // Only add a geometry column row if this is the first one
                var tableOfContentsRow = _gpkgContents?.FirstOrDefault(c => c.TableName == recordTypeTrait.RecordTypeId);
                if (tableOfContentsRow == null)
                {
                    Logger.LogInformation($"Altered table {recordTypeTrait.RecordTypeId} to include Geometry column, but table not listed in table of contents");
                    await InsertTableOfContentsRow(recordTypeTrait.RecordType, true);
                }
                else
                {
                    Logger.LogInformation($"Updating GeoPackage {recordTypeTrait.RecordTypeId} table of contents to be a feature table");
                    await Connections.ExecuteAsync("UPDATE gpkg_contents SET data_type = 'features', srs_id = ? WHERE table_name = ?", ExportSrid, recordTypeTrait.RecordTypeId);
                    tableOfContentsRow.DataType = "features";
                    tableOfContentsRow.SrsId = ExportSrid;
                }

                await AddGeoPackageGeometryColumn(recordTypeTrait);
            }
        }
    }

    /// <summary>
    /// Maps value types to GeoPackage geometry names for export. Read back through
    /// ConvertColumnTypeToDataType, POINT, LINESTRING and POLYGON return their own types and
    /// GEOMETRYCOLLECTION returns MultiGeometry, while GEOMETRY and GRID return a geospatial type
    /// with no value type.
    /// </summary>
    private static string ToGeometryTypeName(TraitValueTypes.GeoSpatialValueTypes? columnType)
    {
        if (columnType.HasValue)
        {
            switch (columnType.GetValueOrDefault())
            {
                case TraitValueTypes.GeoSpatialValueTypes.Default:
                    return "GEOMETRY";
                case TraitValueTypes.GeoSpatialValueTypes.Point:
                    return "POINT";
                case TraitValueTypes.GeoSpatialValueTypes.Line:
                    return "LINESTRING";
                case TraitValueTypes.GeoSpatialValueTypes.Polygon:
                    return "POLYGON";
                case TraitValueTypes.GeoSpatialValueTypes.MultiGeometry:
                    return "GEOMETRYCOLLECTION";
                case TraitValueTypes.GeoSpatialValueTypes.Grid:
                    return "GRID";
                default:
                    throw new ArgumentOutOfRangeException(nameof(columnType), columnType, null);
            }
        }

        // A trait without a value type is exported as the generic GEOMETRY type.
        return "GEOMETRY";
    }
}

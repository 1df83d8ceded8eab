/*
 * Stores the system-wide list of maps, the trait definitions and a single active-map row in a SQL
 * CE database, and carries its schema from 1.0 up to 1.4. Public database reads go through
 * ExecuteAsync and writes through ExecuteInTransactionAsync; both hold the one-slot _asyncLock, so
 * only one database operation runs at a time on an instance. Saves look up the row by primary key
 * and either fill it in place or insert a new record, using the column helpers in SystemMapTable,
 * TraitTableMapper and SystemActiveTable. Events are raised after the lock is released, so
 * handlers can call back into this storage.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.Properties;
using DorneBex.Core.Data;
using DorneBex.Data;
using DorneBex.Data.Schema;
using DorneBex.Data.SqlCe;
using System.Collections.ObjectModel;
using System.Data.SqlServerCe;

namespace ELBELIA.Alta.Storage.System.SqlCe;

public class SqlCeSystemDatabase : SqlCeDatabase, ISystemStorage
{
    private readonly SystemActiveTable _activeTable = new SystemActiveTable();
    private readonly SystemMapTable _mapTable = new SystemMapTable();
    private readonly TraitTableMapper _traitTableMapper = new TraitTableMapper();
    /// <summary>
    /// With one slot this acts as a non-reentrant mutex: code already holding it must not call
    /// another method here that takes it, or it waits forever.
    /// </summary>
    private readonly SemaphoreSlim _asyncLock = new SemaphoreSlim(1, 1);

    public SqlCeSystemDatabase(string fileName) : base(fileName)
    {
    }

    /// <summary>
    /// Removes the map row whose key matches the name, doing nothing when no row matches, and
    /// clears the active map when it was the one deleted.
    /// </summary>
    public async Task DeleteMap(MapProjectIdentifier mapProjectIdentifier)
    {
        if (String.IsNullOrEmpty(mapProjectIdentifier?.Name))
        {
            throw new ArgumentException("The map name cannot be null or empty");
        }

        // Read before the transaction because GetActiveMapInfo takes _asyncLock itself and would
        // wait on the lock held by the delete; clearing the active map below also runs after the
        // lock is released.
        var activeMapInfo = await GetActiveMapInfo();
        var active = activeMapInfo != null && mapProjectIdentifier.Name.Equals(activeMapInfo.MapIdentifier.Name);

        await ExecuteInTransactionAsync(() =>
            {
                using var cmd = GetTableDirectCommand();

                using var results = GetMatchingResultSet(
                    cmd, SystemMapTable.TableName, SystemMapTable.PrimaryKey, mapProjectIdentifier.Name);
                if (results.Read())
                {
                    DeleteRecord(results);
                }
            }
        );

        if (active)
        {
            await SetCurrentMap(null, null);
        }
    }

    /// <summary>
    /// Holds the lock for the whole transaction and runs the base class's synchronous
    /// ExecuteInTransaction on the thread pool. The action must not call any method here that takes
    /// _asyncLock.
    /// </summary>
    protected async Task ExecuteInTransactionAsync(Action action)
    {
        using var _ = await _asyncLock.WaitAsyncAsDisposable();
        await Task.Run(() => ExecuteInTransaction(action));
    }

    /// <summary>
    /// Deletes the trait row by key, then raises TraitDeleted outside the lock; the event fires
    /// even when no row matched the name.
    /// </summary>
    public async Task DeleteTrait(string traitName)
    {
        if (String.IsNullOrEmpty(traitName))
        {
            throw new ArgumentNullException(nameof(traitName));
        }

        await ExecuteInTransactionAsync(() =>
        {
            using var cmd = GetTableDirectCommand();

            using var results = GetMatchingResultSet(cmd, TraitTableMapper.TableName, TraitTableMapper.PrimaryKey, traitName);
            if (results.Read())
            {
                DeleteRecord(results);
            }
        });

        await TraitDeleted.InvokeAsync(this, new TraitDeletedEventArgs(traitName));
    }

    /// <summary>
    /// Unlike ExecuteInTransactionAsync, runs the action on the calling thread with no transaction.
    /// The command is disposed when the action returns, so the action must read everything it
    /// needs, as GetAllMaps does into a list.
    /// </summary>
    private async Task<T> ExecuteAsync<T>(Func<SqlCeCommand, T> action)
    {
        using (await _asyncLock.WaitAsyncAsDisposable())
        {
            await using var cmd = GetTableDirectCommand();
            return action(cmd);
        }
    }

    /// <summary>
    /// Reads the one Active row, then checks that the named map still has a Map row. It can write:
    /// it inserts the blank row on first use, and clears the active map, raising CurrentMapChanged,
    /// when the stored name has no map.
    /// </summary>
    public async Task<ActiveMapInfo> GetActiveMapInfo()
    {
        var (mapName, subMapName) = await this.ExecuteAsync(command =>
        {
            using var results = GetResultSetForTable(command, SystemActiveTable.TableName);
            // If the active information has not been set yet then insert
            // a blank record
            if (!results.Read())
            {
                var record = GetUpdatableRecord(results);
                InsertUpdatableRecord(results, record);
            }

            return (_activeTable.GetActiveMapName(results), _activeTable.GetActiveSubMapName(results));
        });

        if (String.IsNullOrEmpty(mapName))
        {
            return null;
        }

        // GetMap uses only the identifier's Name to match the primary key.
        var map = await GetMap(new MapProjectIdentifier(mapName, mapName));
        if (map != null)
        {
            // The identifier returned comes from the stored Map row, so it carries that row's path
            // rather than the placeholder built above.
            return new ActiveMapInfo(map.ProjectIdentifier, (SubMapIdentifier?)subMapName);
        }

        // if we are here, the map isn't in the system storage's maps and
        // we don't have an active map
        await SetCurrentMap(null, null);
        return null;
    }

    public Task<IReadOnlyList<SystemMapInfo>> GetAllMaps()
    {
        return ExecuteAsync<IReadOnlyList<SystemMapInfo>>(command =>
        {
            var maps = new Collection<SystemMapInfo>();

            using var results = GetResultSetForTable(command, SystemMapTable.TableName);
            while (results.Read())
            {
                maps.Add(_mapTable.ConvertRecord(results));
            }

            return maps;
        });
    }

    public Task<IReadOnlyList<Trait>> GetAllTraits()
    {
        return ExecuteAsync<IReadOnlyList<Trait>>(command =>
        {
            var traits = new List<Trait>();

            using (var results = GetResultSetForTable(command, TraitTableMapper.TableName))
            {
                while (results.Read())
                {
                    traits.Add(_traitTableMapper.ConvertRecord(results));
                }

                return traits;
            }
        });
    }

    /// <summary>
    /// Looks up one map by the primary key on Name and returns null when no row matches.
    /// </summary>
    public Task<SystemMapInfo> GetMap(MapProjectIdentifier mapProjectIdentifier)
    {
        if (String.IsNullOrEmpty(mapProjectIdentifier?.Name))
        {
            throw new ArgumentException("The map name cannot be null or empty");
        }

        return ExecuteAsync(c =>
        {
            using var results = GetMatchingResultSet(c, SystemMapTable.TableName, SystemMapTable.PrimaryKey, mapProjectIdentifier.Name);
            return results.Read() ? _mapTable.ConvertRecord(results) : null;
        });
    }

    /// <summary>
    /// A missing trait gives null, while a null or empty name throws ArgumentNullException in both
    /// cases.
    /// </summary>
    public Task<Trait> GetTrait(string traitName)
    {
        if (String.IsNullOrEmpty(traitName))
        {
            throw new ArgumentNullException(nameof(traitName));
        }

        return ExecuteAsync(c =>
            {
                using var results = GetMatchingResultSet(c, TraitTableMapper.TableName, TraitTableMapper.PrimaryKey, traitName);
                return results.Read() ? _traitTableMapper.ConvertRecord(results) : null;
            });
    }

    /// <summary>
    /// Upserts by name: a missing row is filled as a new record and inserted, an existing one is
    /// overwritten in place, and UpdateResultSet runs in both cases. The identifier's Id is what
    /// goes into the Path column.
    /// </summary>
    public Task SaveMap(SystemMapInfo map)
    {
        if (map == null)
            throw new ArgumentNullException(nameof(map));

        return ExecuteInTransactionAsync(() =>
        {
            using var cmd = GetTableDirectCommand();
            using var results = GetMatchingResultSet(cmd, SystemMapTable.TableName, SystemMapTable.PrimaryKey, map.ProjectIdentifier.Name);
            if (!results.Read())
            {
                var record = GetUpdatableRecord(results);
                _mapTable.FillRecord(record.ToSettableRecord(), map, map.ProjectIdentifier.Id);

                InsertUpdatableRecord(results, record);
            }
            else
            {
                _mapTable.FillRecord(results.ToSettableRecord(), map, map.ProjectIdentifier.Id);
            }

            UpdateResultSet(results);
        });
    }

    /// <summary>
    /// Same upsert as SaveMap, but newRecord makes Name and DataType written only on insert;
    /// TraitSaved is raised after the lock is released.
    /// </summary>
    public async Task SaveTrait(Trait trait)
    {
        if (trait == null)
        {
            throw new ArgumentNullException(nameof(trait));
        }

        await ExecuteInTransactionAsync(() =>
        {
            using var cmd = GetTableDirectCommand();
            using var results = GetMatchingResultSet(cmd, TraitTableMapper.TableName, TraitTableMapper.PrimaryKey, trait.Name);

            if (!results.Read())
            {
                var record = GetUpdatableRecord(results);
                _traitTableMapper.FillRecord(record.ToSettableRecord(), trait, newRecord: true);

                InsertUpdatableRecord(results, record);
            }
            else
            {
                _traitTableMapper.FillRecord(results.ToSettableRecord(), trait, newRecord: false);
            }

            UpdateResultSet(results);
        });

        await TraitSaved.InvokeAsync(this, new TraitSavedEventArgs(trait));
    }

    public event EventHandler<TraitSavedEventArgs>? TraitSaved;

    /// <summary>
    /// Uses only the file system, without the lock or the database. Throws when the identifier is
    /// null or its Id is empty, and returns null when there is no legacy file path or that file
    /// does not exist.
    /// </summary>
    public DateTime? GetModifiedTime(MapProjectIdentifier mapProjectIdentifier)
    {
        ArgumentNullException.ThrowIfNull(mapProjectIdentifier);
        if (String.IsNullOrEmpty(mapProjectIdentifier.Id))
        {
            throw new ArgumentException($"The map id cannot be null or empty");
        }

        if (!mapProjectIdentifier.TryGetLegacyFilePath(out var path))
        {
            return null;
        }

        if (path?.Exists != true)
        {
            // Not sure if we got here if this is an error or a misplaced cache value (i.e. from project storage)
            return null;
        }

        // global:: is needed because this namespace ends in a System segment, which would
        // otherwise shadow the framework's System namespace. LastWriteTime is local time.
        var mapFile = new global::System.IO.FileInfo(path);
        return mapFile.LastWriteTime;
    }

    /// <summary>
    /// Writes both names into the single Active row, creating the row first when the table is
    /// empty; a null identifier stores a null map name. CurrentMapChanged is raised on every call,
    /// even when nothing changed.
    /// </summary>
    public async Task SetCurrentMap(MapProjectIdentifier mapProjectIdentifier, SubMapIdentifier subMapName)
    {
        await ExecuteInTransactionAsync(() =>
        {
            using var cmd = GetTableDirectCommand();
            using var results = GetResultSetForTable(cmd, SystemActiveTable.TableName);

            if (!results.Read())
            {
                var record = GetUpdatableRecord(results);
                InsertUpdatableRecord(results, record);
            }

            _activeTable.SetActiveMap(results.ToSettableRecord(), mapProjectIdentifier?.Name, subMapName);
            UpdateResultSet(results);
        });

        await CurrentMapChanged.InvokeAsync(this);
    }

    public event EventHandler<TraitDeletedEventArgs>? TraitDeleted;
    public event EventHandler<AsyncEventArgs>? CurrentMapChanged;

    /// <summary>
    /// Each step's target version is the next step's source, so a database at any version from 1.0
    /// to 1.3 is carried to 1.4 one script at a time.
    /// </summary>
    protected override SchemaUpdateList GetAvailableUpdates()
    {
        return new SchemaUpdateList
        {
            SchemaUpdates = new List<SchemaUpdate>
            {
                new SchemaUpdate(new SchemaVersion(1, 0), new SchemaVersion(1, 1), DatabaseResource.System1_1),
                new SchemaUpdate(new SchemaVersion(1, 1), new SchemaVersion(1, 2), DatabaseResource.System1_2),
                new SchemaUpdate(new SchemaVersion(1, 2), new SchemaVersion(1, 3), DatabaseResource.System1_3),
                new SchemaUpdate(new SchemaVersion(1, 3), new SchemaVersion(1, 4), DatabaseResource.System1_4),
            }
        };
    }

    protected override void UpdateSchema(SchemaUpdate update)
    {
        // Only the 1.2 to 1.3 step is special-cased. Every other update runs its script unchanged.
        if (update.PreUpdateVersion == new SchemaVersion(1, 2) && update.PostUpdateVersion == new SchemaVersion(1, 3))
        {
            using var cmd = GetTableDirectCommand();
            using var results = GetResultSetForTable(cmd, TraitTableMapper.TableName);
            if (results.TryGetOrdinal("DisplayName", out _))
            {
                // Databases that already have a DisplayName column on Trait get the 1.3 script
                // with that ALTER removed, so the update does not fail on a duplicate column. The
                // match is the exact text of the statement, so editing it disables this.
                update = new SchemaUpdate(new SchemaVersion(1, 2), new SchemaVersion(1, 3), DatabaseResource.System1_3.Replace("ALTER TABLE [Trait] ADD [DisplayName] nvarchar(50) NULL;", string.Empty));
            }
        }

        base.UpdateSchema(update);
    }

    /// <summary>
    /// Applies any pending schema updates whenever the base class reports that one is possible.
    /// </summary>
    protected override void VerifyTables()
    {
        if (CanUpdate())
        {
            Update();
        }
    }
}

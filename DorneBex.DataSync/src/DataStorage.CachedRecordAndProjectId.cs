using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SQLite;
using RecordEntity = DorneBex.DataSync.Model.Entity.RecordEntity;

namespace DorneBex.DataSync;

/// <summary>
/// An implementation of <see cref="ICachedDataStorage"/> and <see cref="ITransactionalStorage"/> combines online and offline storage using user-installed <see cref="IOnlineStorage"/> and built-in SQLite.
/// </summary>
public partial class DataStorage : ICachedDataStorage, IDataStorage, ITemplateStorage, ITransactionalStorage
{
    /// <inheritdoc/>
    public async Task<Record?> GetCachedRecordByNameAsync(string name)
    {
        await foreach (var recordEntity in RecordTable.Where(r => r.Name == name).ToAsyncEnumerable())
        {
            // Only the first name match is used; any further rows with the same name are ignored.
            return await Cache.GetOrCreate<Record>(recordEntity, this);
        }

        // Reached only when no local row has this name.
        return null;
    }
}

public partial class DataStorage : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Ensure the <see cref="LocalStorageInfo.ProjectId"/> is set to <paramref name="projectId"/>.
    /// </summary>
    private async Task EnsureProjectIdSetProperly(string projectId)
    {
        // Read from project-scoped settings; null means no ID has been stored yet.
        string? localProjectId = await GetSetting<string?>("project_id", type: SettingType.Project);
        // If the local project ID is set, that means something changed and we don't know what,
        // because at this point in time we don't know what the selected project is, but we
        // got a project ID some other way.
        if (localProjectId != null && projectId != localProjectId)
        {
            Logger.LogWarning($"Local database setting {localProjectId} doesn't match cloud id {projectId} for the project.");
            // Clearing it forces the save below, so the cloud ID always wins over a mismatched
            // local value.
            localProjectId = null;
        }

        if (localProjectId == null)
        {
            // Reached on a first run with no stored ID or after a mismatch; when the IDs already
            // match nothing is written.
            await SaveSettingAsync<string>("project_id", null, projectId, SettingType.Project);
            
            // If the local setting is somehow different than what our storage info is, we need to be consistent.
            if (StorageInfo != null && projectId != StorageInfo.ProjectId)
            {
                // Also sync the in-memory storage info, using a with-expression so the record is
                // replaced, not mutated; it is left untouched when null or already matching.
                StorageInfo = StorageInfo with { ProjectId = projectId };
            }
        }
    }
}

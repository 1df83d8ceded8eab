/*
 * Keeps local project storage records and a cached list of cloud projects. Records are added or
 * replaced, removed and found by id, and listed with options. It also derives project file names
 * and resolves file and directory paths, which may be null.
 */
using DorneBex.Core.IO;
using DorneBex.DataSync;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Storage
{
    public interface IProjectRegistry
    {
        IReadOnlyList<CloudStorageInfo> CachedCloudProjects { get; }

        /// <summary>
        /// updateCloud defaults to true; pass false explicitly to skip the cloud step.
        /// </summary>
        Task AddOrReplaceStorageInfo(LocalStorageInfo localStorageInfo, bool updateCloud = true);

        Task RemoveProject(string id);

        string GetProjectFileName(string projectName);

        Task<FilePath?> GetProjectFilePath(string projectId, string projectName);

        Task<DirectoryPath?> GetProjectDirectory(string projectId);

        Task<LocalStorageInfo?> FindProject(string projectId);

        /// <summary>
        /// The task yields an async stream, so it is awaited once and then enumerated with await
        /// foreach.
        /// </summary>
        Task<IAsyncEnumerable<LocalStorageInfo>> GetProjects(ProjectListOptions options);
    }

}

using System.Threading.Tasks;

using ELBELIA.Alta.Storage.System;

using DorneBex.Core.IO;
using DorneBex.DataSync;
using DorneBex.Mvvm;

namespace ELBELIA.Alta
{
    /// <summary>
    /// A service to import a map project.
    /// </summary>
    public interface IMapProjectImportService
    {
        /// <summary>
        /// Imports the project to the cloud.
        /// </summary>
        /// <param name="info">The local storage info to import.</param>
        /// <param name="progressNotifier">The progress notifier to report progress to.</param>
        /// <returns>The identifier of the newly created cloud project.</returns>
        Task<MapProjectIdentifier> ImportProjectToCloud(LocalStorageInfo info, IProgressNotifier progressNotifier);

        /// <summary>
        /// Imports the project from a file path.
        /// </summary>
        /// <param name="filePath">The path to the project to import.</param>
        /// <param name="progressNotifier">The progress notifier to report progress to.</param>
        /// <returns>The identifier of the newly created local or cloud project.</returns>
        Task<MapProjectIdentifier> ImportProjectFromFile(FilePath filePath, IProgressNotifier progressNotifier);
    }
}

/*
 * Imports a map project from a stream by first copying it into a file named after the given name
 * in a temporary directory. That file's path is then passed to the import service, and the
 * directory is disposed after the import returns.
 */
using System.IO;
using System.Threading.Tasks;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core.IO;
using DorneBex.Mvvm;

namespace ELBELIA.Alta
{
    public static class ProjectImportExtensions
    {
        public static async Task<MapProjectIdentifier> ImportMapProjectFromStream(this IMapProjectImportService mapProjectImportService, string name, Stream stream, IProgressNotifier progressNotifier)
        {
            using (var tempDirectory = TempDirectory.Create())
            {
                var destination = tempDirectory.Directory.CombineWithFilePath(name);

                // The file stream is closed before the import starts, so the service reads a fully
                // written file.
                await using (var fs = new FileStream(destination, FileMode.Create, FileAccess.Write))
                {
                    await stream.CopyToAsync(fs);
                    await fs.FlushAsync().ConfigureAwait(false);
                }

                var projectIdentifier = await mapProjectImportService.ImportProjectFromFile(destination, progressNotifier)
                    .ConfigureAwait(false);

                return projectIdentifier;
            }
        }
    }
}

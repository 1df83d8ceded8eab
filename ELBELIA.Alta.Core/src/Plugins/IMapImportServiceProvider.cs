/*
 * Says whether a file can be imported and gives a rank through serviceRank. It also lists
 * supported file filters and loads an import view model under a parent.
 */
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Core.IO;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Plugins;

public interface IMapImportServiceProvider
{
    bool CanImportFileType(FilePath filePath, out int serviceRank);

    FileFilter[] GetSupportedFileFilters();

    Task<ImportViewModel> Load(FilePath filePath, ImportMapViewModel parent, MapImportArguments arguments);
}

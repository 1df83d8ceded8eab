/*
 * Asks for an input file, a directory or an output file. Each method returns a nullable path, so
 * callers must handle null. Both file methods accept any number of filters, including none.
 */
using DorneBex.Core.IO;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Services
{
    public interface IFilePickerService
    {
        Task<FilePath?> PickFile(string pickerTitle, params FilePickerFilter[] filters);
        Task<DirectoryPath?> SelectDirectory(string suggestedDirectoryName);
        Task<FilePath?> SelectOutputFile(string suggestedFileName, params FilePickerFilter[] filters);
    }
}

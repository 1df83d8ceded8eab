/*
 * Checks a shared file against file picker filters, using its file name for extension matches and
 * its MIME type for type matches. Each method hands the work to the filter class, for either one
 * filter or a params array.
 */
using DorneBex.Core.IO;

namespace ELBELIA.Alta
{
    public static class SharedFileExtensions
    {
        public static bool MatchesAnyExtension(this SharedFile sharedFile, params FilePickerFilter[] filters) =>
            FilePickerFilter.MatchesAnyExtension(sharedFile.FileName, filters);

        public static bool MatchesExtension(this SharedFile sharedFile, FilePickerFilter filter) =>
            filter.MatchesExtension(sharedFile.FileName);

        public static bool MatchesAnyType(this SharedFile sharedFile, params FilePickerFilter[] filters) =>
            FilePickerFilter.MatchesAnyType(sharedFile.Mime, filters);

        public static bool MatchesType(this SharedFile sharedFile, FilePickerFilter filter) =>
            filter.MatchesType(sharedFile.Mime);
    }
}

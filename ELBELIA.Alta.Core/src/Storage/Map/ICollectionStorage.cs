/*
 * Holds collection state for a map: the current template, moisture curve name and collection mode,
 * a ClearCollectionInfo call, and the last sequence number for a given navigation order.
 */
using ELBELIA.Devices;
using ELBELIA.Alta.Navigation;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Storage.Map
{
    public interface ICollectionStorage
    {
        Task ClearCollectionInfo();

        Task<string?> GetCurrentMoistureCurveName();

        Task<ELBELIA.Alta.Map.Template> GetCurrentTemplate();

        Task SetCurrentTemplateName(string templateName);

        Task<CollectionMode?> GetCurrentCollectionMode();

        Task<int> GetLastSequenceNumber(NavigationOrder navigationOrder);

        /// <summary>
        /// The mode and curve name setters accept null, while SetCurrentTemplateName takes a
        /// non-null name.
        /// </summary>
        Task SetCurrentCollectionMode(CollectionMode? collectionMode);

        Task SetCurrentMoistureCurveName(string? moistureCurveName);
    }
}

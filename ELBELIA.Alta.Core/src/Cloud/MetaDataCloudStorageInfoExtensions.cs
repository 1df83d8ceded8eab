using DorneBex.DataSync;

namespace ELBELIA.Alta.Cloud
{
    /// <summary>
    /// Extension methods for meta data.
    /// </summary>
    public static class MetaDataCloudStorageInfoExtensions
    {
        /// <summary>
        /// Gets the mirus meta data from the cloud storage info.
        /// </summary>
        /// <param name="storageInfo"></param>
        /// <param name="metaData"></param>
        /// <returns> True, if successful. Fale otherwise. </returns>
        public static bool TryGetMirusCloudProjectMetaData(this CloudStorageInfo storageInfo, out MirusCloudProjectMetaData? metaData)
        {
            // A null storageInfo throws here, because the extension method dereferences it before
            // the try method is reached.
            return MirusCloudProjectMetaData.TryExtractMirusCloudProjectMetaData(storageInfo.MetaData, out metaData);
        }
    }

    /// <summary>
    /// Derives from Exception directly rather than AltaException, so handlers catching
    /// AltaException do not receive it.
    /// </summary>
    public class MissingMetaDataException : Exception
    {
        /// <summary>
        /// Only a message constructor is provided, so an inner exception cannot be attached.
        /// </summary>
        public MissingMetaDataException(string message) : base(message)
        {
        }
    }
}

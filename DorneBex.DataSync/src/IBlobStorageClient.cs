using Azure;
using Azure.Storage.Blobs.Models;

namespace DorneBex.DataSync;

/// <summary>
/// Reference layer methods take a blob key that includes the folder path, not just a file name.
/// </summary>
public interface IBlobStorageClient
{
    /// <summary>
    /// Deletes an attachment from blob storage.
    /// </summary>
    /// <remarks>This method will not throw an exception if the blob doesn't exist.</remarks>
    /// <param name="id">The ID of the attachment being deleted.</param>
    Task DeleteAttachment(string id);

    /// <summary>
    /// Deletes a reference layer file from blob storage.
    /// </summary>
    /// <param name="blobKey">The blob key with folder path of the reference layer to delete.</param>
    /// <param name="fileName">The name of the reference layer to delete. This is only used for logging.</param>
    /// <returns>True if the delete succeeded; otherwise false.</returns>
    /// <remarks>This method will not throw an exception on delete if the blob doesn't exist.</remarks>
    Task<bool> DeleteReferenceLayer(string blobKey, string fileName);

    /// <summary>
    /// Downloads an attachment from the cloud repository.
    /// </summary>
    /// <param name="attachmentId">The ID of the attachment to download.</param>
    /// <param name="token">The cancellation token to abort the operation, if requested.</param>
    /// <param name="progressHandler">Optional progress handler to monitor download progress.</param>
    /// <returns>A <see cref="Stream"/> that can consume the download.</returns>
    Task<Stream> DownloadAttachment(
        string attachmentId,
        CancellationToken? token = null,
        IProgress<long>? progressHandler = null);

    /// <summary>
    /// Determines if an attachment exists in blob storage.
    /// </summary>
    /// <param name="attachmentId">The ID of the attachment to check for.</param>
    /// <param name="token">The cancellation token to abort the operation, if requested.</param>
    /// <returns>True, if the attachment exists in blob storage.</returns>
    Task<bool> AttachmentExists(string attachmentId, CancellationToken token = default);

    /// <summary>
    /// Downloads an attachment from the cloud repository.
    /// </summary>
    /// <param name="filePath">The reference layer directory path.</param>
    /// <param name="fileName">The file name.</param>
    /// <param name="blobKey">The blob key with folder path of the file to download from STORJ.</param>
    /// <param name="token">The cancellation token to abort the operation, if requested.</param>
    /// <param name="progressHandler">Optional progress handler to monitor download progress.</param>
    /// <returns>A <see cref="Response"/> with the result of the operation. This calls SafeDisposes on its response.</returns>
    Task<Response> DownloadReferenceLayer(
        string filePath,
        string fileName,
        string blobKey,
        CancellationToken? token = null,
        IProgress<long>? progressHandler = null);

    /// <summary>
    /// Uploads a file to the cloud repository.
    /// </summary>
    /// <param name="attachmentId">The ID of the attachment being uploaded. This is assigned by the client and may include an extension.</param>
    /// <param name="formTraitId">The ID of the form trait this attachment belongs to.</param>
    /// <param name="recordId">The ID of the record this attachment belongs to.</param>
    /// <param name="stream">A stream with the contents to upload.</param>
    /// <returns>True if the file was uploaded; otherwise false.</returns>
    Task<bool> Upload(string attachmentId, string formTraitId, string recordId, Stream stream);

    /// <summary>
    /// Incrementally uploads a file to blob storage using the chunked block upload API.
    /// Preferred over <see cref="Upload"/> for large files (videos, KMZ, RINEX, etc.).
    /// </summary>
    /// <param name="filePath">Path to the file on disk to upload.</param>
    /// <param name="name">The blob name (see <see cref="UintaContainerDefinition.AttachmentBlobPath"/>).</param>
    /// <param name="hash">The MD5 hash of the file (hex-encoded).</param>
    /// <param name="blobKey">The S3 object key for routing through the Storj edge gateway.</param>
    /// <param name="fileSizeInBytes">Size of the file in bytes.</param>
    /// <param name="cancellationToken">The cancellation token to abort the operation.</param>
    /// <param name="uploadProgressHandler">Optional progress handler reporting percent complete (0–100).</param>
    /// <returns>The <see cref="BlobContentInfo"/> for the committed blob.</returns>
    Task<BlobContentInfo> IncrementiallyUploadFromFile(
        string filePath,
        string name,
        string hash,
        string blobKey,
        long fileSizeInBytes,
        CancellationToken cancellationToken,
        IProgress<long>? uploadProgressHandler = null);
}

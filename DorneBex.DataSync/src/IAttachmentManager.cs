using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;

namespace DorneBex.DataSync;

/// <summary>
/// Manages attachments, including uploads and downloads to/from both local and cloud sources.
/// </summary>
public interface IAttachmentManager
{
    /// <summary>
    /// Creates a new attachment on the local machine and queues an upload to the cloud database.
    /// </summary>
    /// <param name="attachment">The attachment being created. This must be assigned to a <see cref="TraitData.AttachmentTraitData"/> in the same transaction.</param>
    Task Create(Attachment attachment);

    /// <summary>
    /// Creates a new attachment on the local machine (from the supplied file stream) and queues an upload to the cloud database.
    /// </summary>
    /// <param name="attachment">The attachment being created. This must be assigned to a <see cref="TraitData.AttachmentTraitData"/> in the same transaction.</param>
    /// <param name="stream">A stream representing the local file to create.</param>
    Task Create(Attachment attachment, Stream stream);

    /// <summary>
    /// Deletes the attachment on the local machine and queues a delete from the cloud database.
    /// </summary>
    /// <param name="attachment">The attachment to delete. This must first be unassigned from any <see cref="TraitData.AttachmentTraitData"/> in the same transaction.</param>
    Task Delete(Attachment attachment);

    /// <summary>
    /// Deletes the attachment for a given ID on the local machine and queues a delete from the cloud database.
    /// </summary>
    /// <param name="attachmentId">The ID of the attachment to delete. This should first be unassigned from any <see cref="TraitData.AttachmentTraitData"/> in the same transaction.</param>
    Task Delete(string attachmentId);

    /// <summary>
    /// Retrieves the attachment in a specified AttachmentTraitData to a temporary location on disk, downloading from the cloud repository if necessary.
    /// </summary>
    /// <param name="data">The instance of <see cref="TraitData.AttachmentTraitData"/> in which this attachment is assigned.</param>
    /// <returns>An <see cref="Attachment"/> object, which includes the path to the attachment on the disk. The attachment should be deleted from disk when done using.</returns>
    Task<Attachment> Get(AttachmentTraitData data, int index);

    /// <summary>
    /// Gets the attachment in a specified AttachmentTraitData to a temporary location on disk, downloading from the cloud repository if necessary.
    /// </summary>
    /// <param name="data">The instance of <see cref="TraitData.AttachmentTraitData"/> in which this attachment is assigned.</param>
    /// <param name="cancellationToken">The cancellation token to use for this task.</param>
    /// <returns>An <see cref="Attachment"/> object, which includes the path to the attachment on the disk. The attachment should be deleted from disk when done using.</returns>
    Task<Attachment> Get(AttachmentTraitData data, int index, CancellationToken cancellationToken);

    /// <summary>
    /// Determines if an attachment exists on the local machine already.
    /// </summary>
    /// <param name="data">The <see cref="TraitData.AttachmentTraitData"/> to check for.</param>
    /// <returns>True, if the attachment has a copy on the local machine.</returns>
    Task<bool> HasLocal(AttachmentTraitData data, int index);

    /// <summary>
    /// Determines if an attachment exists on the local machine already.
    /// </summary>
    /// <param name="attachmentId">The ID of the attachment to check for on the local machine.</param>
    /// <returns>True, if the attachment has a copy on the local machine.</returns>
    Task<bool> HasLocal(string attachmentId);

    /// <summary>
    /// Gets an attachment by ID from the local machine.
    /// </summary>
    /// <param name="attachmentId">The ID of the attachment to retrieve.</param>
    /// <returns>The <see cref="Attachment"/>.</returns>
    Task<Attachment> Get(string attachmentId);

    /// <summary>
    /// Queries the local database for all attachments references (and their ordinal index) whose blobs are not stored locally.
    /// </summary>
    /// <param name="cancellationToken">The token that allows for cancelling this task.</param>
    /// <returns>A list of traits (by index) whose attachments are not stored locally.</returns>
    Task<List<(AttachmentTraitData traitData, int index)>> FindAttachmentsWithoutLocalCopy(CancellationToken cancellationToken);

    /// <summary>
    /// Pushes pending attachments.
    /// </summary>
    /// <returns>A task that completed when the operation is done.</returns>
    Task Push();
}

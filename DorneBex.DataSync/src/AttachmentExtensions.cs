/*
 * Returns locally stored attachments one page at a time when the storage is cached, and an empty
 * sequence for any other storage.
 */
using DorneBex.DataSync.Model;

namespace DorneBex.DataSync;

public static class AttachmentExtensions {
    public static IAsyncEnumerable<Attachment> TryEnumerateLocalAttachments(this IDataStorage storage, int skip, int take) {
        return storage is ICachedDataStorage s
            ? AttachmentSqlHelper.GetAttachments(s, skip, take)
            : Array.Empty<Attachment>().ToAsyncEnumerable();
    }
}

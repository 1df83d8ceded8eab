/*
 * Carries the details of a failed attachment push: which attachment it was, as ids and a name that
 * may each be null, plus attempt and pending counts, wrapping the underlying exception under one
 * fixed message.
 */
namespace DorneBex.DataSync.Exceptions;

public class AttachmentPushFailedException : Exception
{
    public string? AttachmentId { get; }
    public string? AttachmentRecordId { get; }
    public string? AttachmentName { get; }
    public int TotalFailedAttempts { get; }
    public int TotalAttempts { get; }
    public long TotalPending { get; }

    /// <summary>
    /// Each value is stored exactly as given, and nothing checks that the failed, total and pending
    /// counts agree with each other.
    /// </summary>
    public AttachmentPushFailedException(
        string? attachmentId,
        string? attachmentRecordId,
        string? attachmentName,
        int totalFailedAttempts,
        int totalAttempts,
        long totalPending,
        Exception exception) : base("Failed to push attachments", exception)
    {
        AttachmentId = attachmentId;
        AttachmentRecordId = attachmentRecordId;
        AttachmentName = attachmentName;
        TotalFailedAttempts = totalFailedAttempts;
        TotalAttempts = totalAttempts;
        TotalPending = totalPending;
    }
}

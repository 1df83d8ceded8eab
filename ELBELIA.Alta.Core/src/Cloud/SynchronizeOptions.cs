namespace ELBELIA.Alta.Cloud
{
    /// <summary>
    /// Options for synchronize.
    /// </summary>
    public record SynchronizeOptions(bool Push, bool Pull, bool PushAttachments);
}

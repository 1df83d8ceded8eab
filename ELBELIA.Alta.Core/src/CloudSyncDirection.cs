namespace ELBELIA.Alta
{
    /// <summary>
    /// UpAndDown is 0 and is the default direction used by Synchronize.
    /// </summary>
    public enum CloudSyncDirection
    {
        /// <summary>
        /// Sync both directions.
        /// </summary>
        UpAndDown,
        /// <summary>
        /// Sync only up to the cloud.
        /// </summary>
        Up,
        /// <summary>
        /// Sync only down from the cloud.
        /// </summary>
        Down,
    }
}

namespace ELBELIA.Alta
{
    /// <summary>
    /// The status of a synchronization operation.
    /// </summary>
    public enum SynchronizationStatus
    {
        /// <summary>
        /// The synchronization operation is still running.
        /// </summary>
        Synchronizing,

        /// <summary>
        /// The synchronization completed successfully.
        /// </summary>
        Complete,

        /// <summary>
        /// The synchronization reached a step in the process where the error is considered an error but is recoverable
        /// over time.
        /// </summary>
        Failed,
        
        /// <summary>
        /// The synchronization session was canceled.
        /// </summary>
        Canceled,
    }
}

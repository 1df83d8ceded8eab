namespace ELBELIA.Devices
{
    /// <summary>
    /// Specify the way the cycle requests are queued on grain tube or VCG
    /// </summary>
    public enum CycleQueuingMode
    {
        /// <summary>
        /// Allow the cycle to be queued.
        /// </summary>
        Allow,

        /// <summary>
        /// Abort any cycles in play or awaiting channel availability to prevent a deadlock.
        /// </summary>
        Abort,

        /// <summary>
        /// Disable cycle queuing
        /// </summary>
        Disable,
        /// <summary>
        /// Enable cycle queuing.
        /// </summary>
        Enable
    }
}

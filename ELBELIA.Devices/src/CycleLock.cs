namespace ELBELIA.Devices
{
    /// <summary>
    /// The locking types that can be applied on an IGrainTube.
    /// </summary>
    [Flags]
    public enum CycleLock
    {
        /// <summary>
        /// No lock.
        /// </summary>
        None = 0,

        /// <summary>
        /// All cycles are locked.
        /// </summary>
        EvacLock = 0x001,

        /// <summary>
        /// Cycle start is locked-no cycles can be started, but can be aborted
        /// or continued.
        /// </summary>
        CycleStartLock = 0x002,

        /// <summary>
        /// plot start locked - no plots can be started
        /// </summary>
        PlotStartLock = 0x004,

        /// <summary>
        /// Cycle evacuation is locked.
        /// </summary>
        CycleEvacLock = 0x008
    }
}

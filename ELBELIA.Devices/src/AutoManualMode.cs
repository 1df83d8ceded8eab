namespace ELBELIA.Devices
{
    /// <summary>
    /// The 3010 grain actuator has switchable auto/manual mode
    /// </summary>
    public enum AutoManualMode
    {
        /// <summary>
        /// Device is in auto mode.
        /// </summary>
        Auto,
        /// <summary>
        /// Device is in manual mode and must be manipulated manually.
        /// </summary>
        Manual
    }
}

namespace ELBELIA.Devices
{
    /// <summary>
    /// Denotes what type of data was received from a Grain Gage.
    /// </summary>
    public enum GrainGageDataType
    {
        /// <summary>
        /// Plot, cycle and sub-cycle data are reported separately by the Grain Gage.
        /// </summary>
        Plot,
        Cycle,
        SubCycle
    }
}

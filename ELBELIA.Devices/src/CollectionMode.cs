namespace ELBELIA.Devices
{
    /// <summary>
    /// Well known grain collection modes
    /// </summary>
    public enum CollectionMode
    {
        /// <summary>
        /// Data is discrete, one record depicting single measurement.
        /// </summary>
        Plot,
        /// <summary>
        /// Data is constantly collected
        /// </summary>
        Strip
    }
}

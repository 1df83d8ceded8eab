namespace ELBELIA.Alta.Harvest
{
    /// <summary>
    /// Indicates the time frame for when traits are being collected.
    /// </summary>
    public enum TraitCollectionTime
    {
        /// <summary>
        /// Traits collected both before and after harvest.
        /// </summary>
        Both,
        /// <summary>
        /// Traits collected before the plot is harvested.
        /// </summary>
        PreHarvest,
        /// <summary>
        /// Traits collected after the plot is harvested.
        /// </summary>
        PostHarvest,
    }
}

using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// Contains the reserved statistics.
    /// </summary>
    public static class ReservedStatistics
    {
        /// <summary>
        /// The statistic that represents the calculated yield.
        /// </summary>
        public static readonly Statistic Yield = new Statistic("Yield", Resource.Yield);
    }
}

/*
 * Fixed plugin groupings, each built from two strings; every read of a property creates a new
 * PluginGrouping.
 */
namespace ELBELIA.Plugins
{
    public static class ReservedPluginSubGroups
    {
        public static PluginGrouping GrainGage => new("GrainGage", "GrainGage");
        public static PluginGrouping GrainGageDevice => new("GrainGageDevice", "GrainGage Device");
        /// <summary>
        /// Its first string is its own, but its second matches GrainGage's.
        /// </summary>
        public static PluginGrouping GrainGageDerivative => new("GrainGageDerivative", "GrainGage");
        public static PluginGrouping Gnss => new("Gnss", "Gnss");
        public static PluginGrouping Data => new("Data", "Data");
    }
}

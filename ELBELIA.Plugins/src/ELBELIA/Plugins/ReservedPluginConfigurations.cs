/*
 * Holds one reserved plugin configuration key, "subgroup".
 */
namespace ELBELIA.Plugins
{
    public static class ReservedPluginConfigurations
    {
        public const string SubGrouping = "subgroup";
    }
}

/*
 * Extension methods that let any IConfigurationManager check for groups and register groups and
 * configurations by forwarding each call to its Container. The ConfigurationContainer rules
 * therefore apply unchanged, including RootGroup as the default parent and the requirement that a
 * group exists before anything is registered into it.
 */
namespace DorneBex.Core.Configurations
{
    public static class ConfigurationManagerExtensions
    {
        public static bool HasConfigurationGroup(this IConfigurationManager manager, int groupKey)
        {
            return manager.Container.HasConfigurationGroup(groupKey);
        }

        public static void Register(this IConfigurationManager manager, DeviceConfiguration configuration, int groupKey)
        {
            manager.Container.Register(configuration, groupKey);
        }

        public static void RegisterGroup(this IConfigurationManager manager, int groupKey, string displayName,
            int parentKey = ConfigurationContainer.RootGroup, int sortOrder = 0)
        {
            manager.Container.RegisterConfigurationGroup(groupKey, displayName, parentKey, sortOrder);
        }
    }
}

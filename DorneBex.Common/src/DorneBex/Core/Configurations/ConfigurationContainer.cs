/*
 * Holds device configurations in a tree of integer-keyed groups, with a root group under key -1
 * created by the constructor. A group must be registered before configurations can go into it, and
 * a parent before its children. Each configuration is tracked twice: in a dictionary from
 * configuration to its group, and in that group's Configurations list. Register and
 * RemoveConfiguration update both together. Save walks every registered configuration and lets
 * each persistable one write itself to the given setting store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace DorneBex.Core.Configurations
{
    public class ConfigurationContainer : IConfigurationManager
    {
        /// <summary>
        /// Key of the root group and the default parent for new groups; registering a group under
        /// this key only renames and re-sorts the root.
        /// </summary>
        public const int RootGroup = -1;

        private readonly ILogger _logger;

        /// <summary>
        /// Keys compare through DeviceConfiguration.Equals and GetHashCode, that is by Key and
        /// exact runtime type, so a new instance with the same key and type counts as already
        /// registered.
        /// </summary>
        private readonly Dictionary<DeviceConfiguration, ConfigurationGroup> _configurations =
            new Dictionary<DeviceConfiguration, ConfigurationGroup>();

        private readonly Dictionary<int, ConfigurationGroup> _groups = new Dictionary<int, ConfigurationGroup>();

        public ConfigurationGroup Configurations { get; } =
            new ConfigurationGroup(RootGroup, "Configurations", 0);

        public ConfigurationContainer(ILogger<ConfigurationContainer> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // The root goes into the lookup so Register and RemoveConfiguration can address it by
            // RootGroup like any other group.
            _groups.Add(RootGroup, Configurations);
        }

        public int TotalConfigurations => _configurations.Count;

        public ConfigurationContainer Container => this;

        public DeviceConfiguration GetConfiguration(int key)
        {
            // Linear scan on Key alone, ignoring type; returns null when nothing matches.
            return _configurations.Keys.FirstOrDefault(config => config.Key == key);
        }

        public bool HasConfiguration(int configurationKey)
        {
            return _configurations.Keys.Any(item => item.Key == configurationKey);
        }

        public bool HasConfigurationGroup(int groupKey)
        {
            return _groups.ContainsKey(groupKey);
        }

        public void Register(DeviceConfiguration configuration, int groupKey)
        {
            // Checked first, so an unknown group throws before any existing registration is
            // touched.
            if (!_groups.ContainsKey(groupKey))
            {
                throw new InvalidOperationException(string.Format("Configuration {0} cannot be registered because group {1} was not registered previously", configuration, groupKey));
            }

            if (_configurations.ContainsKey(configuration))
            {
                // previous is used only for the log message.
                var previous = _configurations.Keys.FirstOrDefault(config => config.Key == configuration.Key);
                _logger.LogWarning("Configuration {Configuration} already existed in the container previously. Removing previous {Previous} and re-adding {Configuration}.", configuration, previous, configuration);
                var previousGroup = _configurations[configuration];
                // The old group's key is found by a reference match over all groups; removing the
                // entry from both the old group's list and the dictionary lets the Add below
                // succeed instead of throwing on a duplicate key.
                RemoveConfiguration(configuration, _groups.First(g => g.Value == previousGroup).Key);
            }

            var group = _groups[groupKey];
            _configurations.Add(configuration, group);

            // Keeps the group's own list in step with the dictionary entry just added.
            group.Configurations.Add(configuration);
        }

        /// <summary>
        /// Registering an existing key changes only its name and sort order; the parent must
        /// already be registered.
        /// </summary>
        public void RegisterConfigurationGroup(int groupKey, string displayName, int parentKey = RootGroup, int sortOrder = 0)
        {
            // An existing group keeps its current parent; parentKey is ignored on this path.
            if (_groups.TryGetValue(groupKey, out var existing))
            {
                _logger.LogDebug("Configuration group {GroupKey} existed previously. Updating with name {DisplayName}", groupKey, displayName);
                existing.DisplayName = displayName;
                existing.SortOrder = sortOrder;
                return;
            }

            var group = new ConfigurationGroup(groupKey, displayName, sortOrder);
            _groups.Add(groupKey, group);

            // The root is reached through Configurations; it is the same object stored in the
            // lookup under RootGroup.
            if (parentKey == RootGroup)
            {
                Configurations.Children.Add(group);
            }
            else
            {
                // An unregistered parentKey makes this indexer throw KeyNotFoundException.
                _groups[parentKey].Children.Add(group);
            }
        }

        /// <summary>
        /// Removes the configuration from the group's list and from the lookup; returns false
        /// only when the lookup had no entry.
        /// </summary>
        public bool RemoveConfiguration(DeviceConfiguration configuration, int groupKey)
        {
            // A missing group, or a configuration absent from the group, is only logged; the
            // dictionary removal below still runs, and only its result decides the return value.
            if (_groups.TryGetValue(groupKey, out var group))
            {
                if (!group.Configurations.Remove(configuration))
                {
                    _logger.LogWarning("Configuration {Configuration} did not exist in the group {Group}", configuration, group);
                }
            }
            else
            {
                _logger.LogWarning("Configuration group {GroupKey} did not exist to remove configuration {Configuration} from", groupKey, configuration);
            }

            if (!_configurations.Remove(configuration))
            {
                _logger.LogWarning("Configuration {Configuration} was not registered previously and cannot be removed", configuration);
                return false;
            }

            return true;
        }

        public void Save(ISettingStore settingStore)
        {
            // Enumerating the dictionary keys visits each registered configuration once, whatever
            // its group; configurations that are not IPersistableConfiguration are skipped.
            foreach (var configuration in _configurations.Keys)
            {
                if (configuration is IPersistableConfiguration persistable)
                {
                    persistable.OnPersistData(settingStore);
                }
            }
        }
    }
}

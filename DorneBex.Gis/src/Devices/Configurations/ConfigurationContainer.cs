/*
 * Keeps a registry of receiver configurations, each mapped to the group it was registered under,
 * plus a lookup of groups by integer key. The constructor adds a root group under key -1. A group
 * must be registered with RegisterConfigurationGroup before configurations can be registered into
 * it, or Register throws. Registering a configuration equal to one already held (same Key and
 * runtime type) first removes the old entry from its previous group, so the configuration ends up
 * in the new group. Save walks every registered configuration and lets the persistable ones write
 * to the setting store. The extension methods forward IConfigurationManager calls to its
 * Container, and they default the group to the root.
 */
using DorneBex.Gis.Properties;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.Gis.Devices.Configurations
{
    public class ConfigurationContainer : IConfigurationManager
    {
        #region Feilds

        /// <summary>
        /// Reserved key of the top-level group; RegisterConfigurationGroup attaches groups whose
        /// parentKey equals it to Configurations.Children.
        /// </summary>
        public const int RootGroup = -1;
        /// <summary>
        /// The keys use ReceiverConfiguration.Equals and GetHashCode, so a different instance with
        /// the same Key and runtime type finds the same entry; the value is the group whose list
        /// holds the configuration.
        /// </summary>
        private readonly Dictionary<ReceiverConfiguration, ConfigurationGroup> _configurations = new Dictionary<ReceiverConfiguration, ConfigurationGroup>();
        private readonly Dictionary<int, ConfigurationGroup> _groups = new Dictionary<int, ConfigurationGroup>();
        private readonly ILogger _logger;

        #endregion Feilds

        #region Constructors

        public ConfigurationContainer(ILogger<ConfigurationContainer> logger) {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Property initializers run before the constructor body, so Configurations already
            // exists here; registering it lets Register(config, RootGroup) succeed without a prior
            // group registration.
            _groups.Add(RootGroup, this.Configurations);
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Returns a live view of the dictionary keys, so later registrations and removals show up
        /// in it.
        /// </summary>
        public IReadOnlyCollection<ReceiverConfiguration> AllConfigurations { get { return this._configurations.Keys; } }

        public ConfigurationGroup Configurations { get; } = new ConfigurationGroup(RootGroup, Resources.Configurations, 0);

        public int TotalConfigurations { get { return this._configurations.Count; } }

        public ConfigurationContainer Container { get { return this; } }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Linear scan that returns null when nothing matches; if configurations of two types share
        /// a key, the first one in enumeration order wins.
        /// </summary>
        public ReceiverConfiguration GetConfiguration(int key) {
            return _configurations.Keys.FirstOrDefault(config => config.Key == key);
        }

        /// <summary>
        /// Uses First, so an unknown key throws InvalidOperationException, unlike GetConfiguration,
        /// which returns null.
        /// </summary>
        public ConfigurationGroup GetConfigurationGroup(int key) {
            return _groups.First(k => k.Key == key).Value;
        }

        public bool HasConfiguration(int configurationKey) {
            return _configurations.Keys.Any(item => item.Key == configurationKey);
        }

        public bool HasConfigurationGroup(int groupKey) {
            return _groups.ContainsKey(groupKey);
        }

        public void Register(ReceiverConfiguration configuration, int groupKey) {
            if (!_groups.ContainsKey(groupKey)) {
                throw new InvalidOperationException(string.Format("Configuration {0} cannot be registered because group {1} was not registered previously", configuration, groupKey));
            }

            if (_configurations.ContainsKey(configuration)) {
                // Looked up only to name the earlier instance in the log message.
                var previous = _configurations.Keys.FirstOrDefault(config => config.Key == configuration.Key);
                _logger.LogWarning("Configuration {Configuration} already existed in the container previously. Removing previous {Previous} and re-adding {Configuration}.", configuration, previous, configuration);

                // Removes the old entry from the group it was stored under, which may differ from
                // the group passed now.
                var previousGroup = _configurations[configuration];
                // ConfigurationGroup does not overload ==, so this matches the stored group object
                // by reference and recovers its key for RemoveConfiguration.
                RemoveConfiguration(configuration, _groups.First(g => g.Value == previousGroup).Key);
            }

            // The indexer cannot fail here, because the check at the top of the method throws for
            // unknown keys.
            var group = _groups[groupKey];
            _configurations.Add(configuration, group);

            // The group's list and the dictionary are updated together, so the registry and the
            // tree stay in step.
            group.Configurations.Add(configuration);
        }

        public void RegisterConfigurationGroup(int groupKey, string displayName, int parentKey = RootGroup, int sortOrder = 0) {
            ConfigurationGroup group;

            // For an existing group only the name and the sort order change; parentKey is ignored,
            // so the group is not moved to another parent.
            if (_groups.ContainsKey(groupKey)) {
                _logger.LogDebug("Configuration group {0} existed previously. Updating with name {1}", groupKey, displayName);

                group = _groups[groupKey];

                group.DisplayName = displayName;
                group.SortOrder = sortOrder;
                // The early return keeps an existing group from being added as a child a second
                // time.
                return;
            }
            else {
                group = new ConfigurationGroup(groupKey, displayName, sortOrder);
                _groups.Add(groupKey, group);
            }

            if (parentKey == RootGroup) {
                this.Configurations.Children.Add(group);
            }
            else {
                // The parent must already be registered; for an unknown parent the indexer throws
                // KeyNotFoundException.
                var configurationGroup = _groups[parentKey];

                configurationGroup.Children.Add(group);
            }
        }
        /// <summary>
        /// The group list and the registry are cleared separately, and the result reflects only the
        /// registry. The caller must pass the group the configuration was registered under for both
        /// to be cleared. Example: a configuration registered under group 5 and removed with
        /// RootGroup logs a warning for the group, leaves the configuration in group 5's list, and
        /// still returns true.
        /// </summary>
        public bool RemoveConfiguration(ReceiverConfiguration configuration, int groupKey) {
            if (_groups.ContainsKey(groupKey)) {
                var group = _groups[groupKey];
                var removed = group.Configurations.Remove(configuration);

                if (!removed) {
                    _logger.LogWarning("Configuration {0} did not exist in the group {1}", configuration, group);
                }
            }
            else {
                _logger.LogWarning("Configuration group {0} did not exist to remove configuration {1} from", groupKey, configuration);
            }

            if (!_configurations.Remove(configuration)) {
                _logger.LogWarning("Configuration {0} was not registered previously and cannot be removed", configuration);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only IPersistableConfiguration instances are asked to persist, and the others are
        /// skipped. OnPersistData must not register or remove configurations, because changing a
        /// Dictionary while its keys are enumerated throws InvalidOperationException.
        /// </summary>
        public void Save(ISettingStore settingStore) {
            foreach (var configuration in _configurations.Keys) {
                if (configuration is IPersistableConfiguration persistable) {
                    persistable.OnPersistData(settingStore);
                }
            }
        }

        #endregion Methods
    }

    public static class ConfigurationManagerExtensions
    {
        #region Methods

        public static bool HasConfigurationGroup(this IConfigurationManager manager, int groupKey) {
            return manager.Container.HasConfigurationGroup(groupKey);
        }

        /// <summary>
        /// When no group key is given, the configuration goes under the root group.
        /// </summary>
        public static void Register(this IConfigurationManager manager, ReceiverConfiguration configuration, int groupKey = ConfigurationContainer.RootGroup) {
            manager.Container.Register(configuration, groupKey);
        }

        public static void RegisterGroup(this IConfigurationManager manager, int groupKey, string displayName, int parentKey = ConfigurationContainer.RootGroup, int sortOrder = 0) {
            manager.Container.RegisterConfigurationGroup(groupKey, displayName, parentKey, sortOrder);
        }

        public static bool RemoveConfiguration(this IConfigurationManager manager, ReceiverConfiguration configuration, int groupKey = ConfigurationContainer.RootGroup) {
            return manager.Container.RemoveConfiguration(configuration, groupKey);
        }

        #endregion Methods
    }
}

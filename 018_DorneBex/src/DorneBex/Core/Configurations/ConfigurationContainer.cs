using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace DorneBex.Core.Configurations
{
    /// <summary>
    /// Registry of device configurations and their groups. The root group is stored under key -1
    /// from construction on.
    /// </summary>
    public class ConfigurationContainer : IConfigurationManager
    {
        public const int RootGroup = -1;

        private readonly ILogger _logger;

        private readonly Dictionary<DeviceConfiguration, ConfigurationGroup> _configurations =
            new Dictionary<DeviceConfiguration, ConfigurationGroup>();

        private readonly Dictionary<int, ConfigurationGroup> _groups = new Dictionary<int, ConfigurationGroup>();

        public ConfigurationGroup Configurations { get; } =
            new ConfigurationGroup(RootGroup, "Configurations", 0);

        public ConfigurationContainer(ILogger<ConfigurationContainer> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _groups.Add(RootGroup, Configurations);
        }

        public int TotalConfigurations => _configurations.Count;

        public ConfigurationContainer Container => this;

        /// <summary>
        /// Searches by Key with a linear scan over the registered configurations.
        /// </summary>
        public DeviceConfiguration GetConfiguration(int key)
        {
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

        /// <summary>
        /// Only configurations that implement IPersistableConfiguration are written. Others are
        /// skipped silently.
        /// </summary>
        public void Save(ISettingStore settingStore)
        {
            foreach (var configuration in _configurations.Keys)
            {
                if (configuration is IPersistableConfiguration peristable)
                {
                    peristable.OnPersistData(settingStore);
                }
            }
        }
    }
}

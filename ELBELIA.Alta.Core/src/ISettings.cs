using System;
using System.Collections.Generic;
using System.ComponentModel;

using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;

using DorneBex.Licensing.Model.Interfaces;

namespace ELBELIA.Alta
{
    /// <summary>
    /// Settings available to the application.
    /// </summary>
    public interface ISettings : INotifyPropertyChanged
    {
        /// <summary>
        /// The currently active map.
        /// </summary>
        ActiveMapSetting ActiveMap { get; set; }

        /// <summary>
        /// How cloud sync should behave.
        /// </summary>
        CloudSyncBehavior CloudSyncBehavior { get; set; }

        /// <summary>
        /// The countdown cycle data.
        /// </summary>
        CountdownCycleData CountdownCycleData { get; }

        /// <summary>
        /// The last device used.
        /// </summary>
        string LastDevice { get; set; }
        
        /// <summary>
        /// The main screen you were on before going to the graph screen.
        /// </summary>
        string LastHarvestScreen { get; set; }
        /// <summary>
        /// The last folder an imported Map was at.
        /// </summary>
        string LastMapImportDirectory { get; set; }
        /// <summary>
        /// The main screen you were on before going to the graph screen.
        /// </summary>
        string LastNoteTakingScreen { get; set; }
        /// <summary>
        /// The last plugins connected
        /// </summary>
        IEnumerable<string> LastConnectedPlugins { get; }
        /// <summary>
        /// The color theme for the tenkey.
        /// </summary>
        string TenKeyColorTheme { get; set; }
        /// <summary>
        /// The last Harvest Quad screen configuration used.
        /// </summary>
        string HarvestQuadSetup { get; set; }
        /// <summary>
        /// The last NoteTaking Quad screen configuration used.
        /// </summary>
        string NoteTakingQuadSetup { get; set; }
        
        /// <summary>
        /// The current licensing settings.
        /// </summary>
        ILicensingSettings LicensingSettings { get; }

        /// <summary>
        /// Store backend connection info
        /// </summary>
        BackendSettings BackendSettings { get; }

        /// <summary>
        /// The sort direction of the maps list
        /// </summary>
        string MapSort { get; set; }

        /// <summary>
        /// The settings pertaining to Yield calculations.
        /// </summary>
        YieldSettings YieldSettings { get; set; }

        /// <summary>
        /// The settings related to the Spatial Map screen.
        /// </summary>
        SpatialScreenSettings SpatialScreenSettings { get; set; }

        /// <summary>
        /// Gets or sets the number of free disk space in bytes that trigger an appropriate warning message.
        /// </summary>
        long RecommendedFreeDiskSpaceBytes { get; set; }
        
        /// <summary>
        /// Gets or sets the minimum number of free disk space in bytes required to prevent storage damage.
        /// </summary>
        long MinimumFreeDiskSpaceBytes { get; set; }

        /// <summary>
        /// The directory for the backup log.
        /// </summary>
        public string BackupLogDirectory { get; set; }
        
        /// <summary>
        /// Add a plugin to the connected list.
        /// </summary>
        /// <param name="name">The plugin to add.</param>
        void AddConnectedPlugin(string name);

        /// <summary>
        /// Notifies that the countdown cycle data has changed.
        /// </summary>
        public event EventHandler CountdownCycleDataChanged;

        /// <summary>
        /// Remove a plugin from the connected list.
        /// </summary>
        /// <param name="name">The plugin to remove.</param>
        void RemoveConnectedPlugin(string name);

        /// <summary>
        /// Save the settings.
        /// </summary>
        void Save();

        /// <summary>
        /// Saves the given countdown cycle data.
        /// </summary>
        /// <param name="cycleData">The cycle data to save.</param>
        void SaveCountdownCycleData(CountdownCycleData cycleData);

    }
}

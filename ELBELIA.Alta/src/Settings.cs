/*
 * Loads the user's settings once, in the constructor, from a JSON file in the user settings
 * folder. It copies them into the observable backing fields and plain properties, with defaults
 * for anything absent. Save builds a fresh StoredSettings from the current values and overwrites
 * the whole file. SaveCountdownCycleData replaces the cycle data, saves, and only then notifies
 * listeners.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Core.IO;
using DorneBex.Licensing.Model.Interfaces;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;

namespace ELBELIA.Alta;

/// <summary>
/// The user's settings of the field application, kept as JSON in the user's settings folder and
/// written by <see cref="Save"/>. A setting never saved reads as its type's default (the screens
/// that own one fill in their own defaults).
/// </summary>
public sealed partial class Settings : ObservableObject, ISettings
{
    /// <summary>
    /// Combined with the user settings folder in the constructor to give the only file this class
    /// reads or writes.
    /// </summary>
    private const string SettingsFileName = "UserSettings.json";

    /// <summary>
    /// Fixed at construction; every Save writes to this same path.
    /// </summary>
    private readonly FilePath _path;
    /// <summary>
    /// Changed only by AddConnectedPlugin and RemoveConnectedPlugin, and written by Save as it
    /// stands.
    /// </summary>
    private readonly List<string> _lastConnectedPlugins;

    /// <summary>
    /// ObservableProperty generates the public ActiveMap property with change notification; the
    /// same holds for each field below.
    /// </summary>
    [ObservableProperty] private ActiveMapSetting _activeMap;
    [ObservableProperty] private CloudSyncBehavior _cloudSyncBehavior;
    [ObservableProperty] private string _lastDevice;
    [ObservableProperty] private string _lastHarvestScreen;
    [ObservableProperty] private string _lastMapImportDirectory;
    [ObservableProperty] private string _lastNoteTakingScreen;
    [ObservableProperty] private string _tenKeyColorTheme;
    [ObservableProperty] private string _harvestQuadSetup;
    [ObservableProperty] private string _noteTakingQuadSetup;
    [ObservableProperty] private string _mapSort;
    [ObservableProperty] private YieldSettings _yieldSettings;
    [ObservableProperty] private SpatialScreenSettings _spatialScreenSettings;
    /// <summary>
    /// Read as zero when the file has no value for it, like the other long setting below.
    /// </summary>
    [ObservableProperty] private long _recommendedFreeDiskSpaceBytes;
    [ObservableProperty] private long _minimumFreeDiskSpaceBytes;
    [ObservableProperty] private string _backupLogDirectory;

    public Settings(MirusPaths paths, ILicensingSettings licensingSettings)
    {
        LicensingSettings = licensingSettings ?? throw new ArgumentNullException(nameof(licensingSettings));
        _path = paths.GetSpecialPath(MirusPaths.SpecialPath.UserSettings).CombineWithFilePath(SettingsFileName);

        // A missing file, or a file holding JSON null, leaves stored null, which the next line
        // replaces with empty settings. A malformed file makes Deserialize throw, and the
        // constructor fails.
        var stored = _path.Exists ? JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText((string)_path)) : null;
        stored ??= new StoredSettings();
        // When TryDeserialize reports failure, ActiveMap is null; ActiveMapLoadService then
        // activates no map at start-up.
        _activeMap = ActiveMapSetting.TryDeserialize(stored.ActiveMap!, out var activeMap) ? activeMap : null!;
        _cloudSyncBehavior = stored.CloudSyncBehavior;
        // These strings are copied as stored and are null for any key the file lacks.
        _lastDevice = stored.LastDevice!;
        _lastHarvestScreen = stored.LastHarvestScreen!;
        _lastMapImportDirectory = stored.LastMapImportDirectory!;
        _lastNoteTakingScreen = stored.LastNoteTakingScreen!;
        _tenKeyColorTheme = stored.TenKeyColorTheme!;
        _harvestQuadSetup = stored.HarvestQuadSetup!;
        _noteTakingQuadSetup = stored.NoteTakingQuadSetup!;
        _mapSort = stored.MapSort!;
        // Unset yield values are zero until the yield settings screen sets them.
        _yieldSettings = stored.YieldSettings ?? new YieldSettings(0, 0, 0, 0);
        _spatialScreenSettings = stored.SpatialScreenSettings!;
        _recommendedFreeDiskSpaceBytes = stored.RecommendedFreeDiskSpaceBytes;
        _minimumFreeDiskSpaceBytes = stored.MinimumFreeDiskSpaceBytes;
        _backupLogDirectory = stored.BackupLogDirectory!;
        // The deserialized list itself is kept, so the order of the file is preserved into the
        // next Save.
        _lastConnectedPlugins = stored.LastConnectedPlugins ?? [];
        CountdownCycleData = stored.CountdownCycleData ?? new CountdownCycleData();
        BackendSettings = stored.BackendSettings ?? new BackendSettings();
    }

    /// <summary>
    /// Replaced only through SaveCountdownCycleData, which also persists it and raises
    /// CountdownCycleDataChanged.
    /// </summary>
    public CountdownCycleData CountdownCycleData { get; private set; }

    /// <summary>
    /// Returns a copy, so callers cannot change the list and later Add or Remove calls do not
    /// disturb an enumeration in progress.
    /// </summary>
    public IEnumerable<string> LastConnectedPlugins => _lastConnectedPlugins.ToArray();

    public ILicensingSettings LicensingSettings { get; }

    /// <summary>
    /// Get-only: the same instance is written back by Save. DataSyncAuthorizationTokenProvider
    /// reads its Uri.
    /// </summary>
    public BackendSettings BackendSettings { get; }

    public event EventHandler? CountdownCycleDataChanged;

    public void AddConnectedPlugin(string name)
    {
        // The duplicate check keeps each name once, in order of first addition. For example,
        // adding "A", "B", "A" leaves ["A", "B"].
        if (!_lastConnectedPlugins.Contains(name))
            _lastConnectedPlugins.Add(name);
    }

    /// <summary>
    /// List.Remove drops the first match; an absent name is a no-op.
    /// </summary>
    public void RemoveConnectedPlugin(string name) => _lastConnectedPlugins.Remove(name);

    public void Save()
    {
        // File.WriteAllText does not create missing folders, so the parent folder is touched
        // before writing.
        _path.Parent.Touch();
        // ActiveMap is stored as its serialized string and is null when there is no active map.
        // The constructor turns that back into a null ActiveMap.
        File.WriteAllText((string)_path, JsonSerializer.Serialize(new StoredSettings
        {
            ActiveMap = ActiveMap?.Serialize(),
            CloudSyncBehavior = CloudSyncBehavior,
            LastDevice = LastDevice,
            LastHarvestScreen = LastHarvestScreen,
            LastMapImportDirectory = LastMapImportDirectory,
            LastNoteTakingScreen = LastNoteTakingScreen,
            TenKeyColorTheme = TenKeyColorTheme,
            HarvestQuadSetup = HarvestQuadSetup,
            NoteTakingQuadSetup = NoteTakingQuadSetup,
            MapSort = MapSort,
            YieldSettings = YieldSettings,
            SpatialScreenSettings = SpatialScreenSettings,
            RecommendedFreeDiskSpaceBytes = RecommendedFreeDiskSpaceBytes,
            MinimumFreeDiskSpaceBytes = MinimumFreeDiskSpaceBytes,
            BackupLogDirectory = BackupLogDirectory,
            LastConnectedPlugins = _lastConnectedPlugins,
            CountdownCycleData = CountdownCycleData,
            BackendSettings = BackendSettings,
        }));
    }

    /// <summary>
    /// Order matters: the value is set and written to disk before the event, so handlers that
    /// reread settings see the saved data. If Save throws, the property is already replaced but no
    /// event is raised.
    /// </summary>
    public void SaveCountdownCycleData(CountdownCycleData cycleData)
    {
        CountdownCycleData = cycleData;
        Save();
        CountdownCycleDataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Private file shape. System.Text.Json uses these property names as the JSON keys, so renaming
    /// one makes earlier files read that setting as its default.
    /// </summary>
    private sealed class StoredSettings
    {
        public string? ActiveMap { get; set; }
        /// <summary>
        /// Value-typed members take their type's default when the key is absent, so they need no
        /// null fallback.
        /// </summary>
        public CloudSyncBehavior CloudSyncBehavior { get; set; }
        public string? LastDevice { get; set; }
        public string? LastHarvestScreen { get; set; }
        public string? LastMapImportDirectory { get; set; }
        public string? LastNoteTakingScreen { get; set; }
        public string? TenKeyColorTheme { get; set; }
        public string? HarvestQuadSetup { get; set; }
        public string? NoteTakingQuadSetup { get; set; }
        public string? MapSort { get; set; }
        public YieldSettings? YieldSettings { get; set; }
        public SpatialScreenSettings? SpatialScreenSettings { get; set; }
        public long RecommendedFreeDiskSpaceBytes { get; set; }
        public long MinimumFreeDiskSpaceBytes { get; set; }
        public string? BackupLogDirectory { get; set; }
        public List<string>? LastConnectedPlugins { get; set; }
        public CountdownCycleData? CountdownCycleData { get; set; }
        public BackendSettings? BackendSettings { get; set; }
    }
}

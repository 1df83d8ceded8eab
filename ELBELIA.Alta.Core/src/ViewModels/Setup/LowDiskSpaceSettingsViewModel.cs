namespace ELBELIA.Alta.ViewModels.Setup;

using System;
using System.Reactive;
using System.Threading.Tasks;
using Alta.Setup;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

/// <summary>
/// A view model to manage low disk space settings.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class LowDiskSpaceSettingsViewModel : ViewModelBase, IPreferenceSetupItem
{
    private readonly ISettings _settings;

    [ObservableProperty]
    private bool _isDirty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMinimumFreeDiskSpaceValid))]
    [NotifyPropertyChangedFor(nameof(IsInvalid))]
    private string _minimumFreeDiskSpaceMB;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRecommendedFreeDiskSpaceValid))]
    [NotifyPropertyChangedFor(nameof(IsInvalid))]
    private string _recommendedFreeDiskSpaceMB;

    /// <summary>
    /// 104857600 bytes is 100 × 1024 × 1024; UpdateUnsetSettings writes it when the stored minimum
    /// is zero or negative.
    /// </summary>
    private const long MinimumHarvestStorageBytes = 104857600L; // 100 MB
    /// <summary>
    /// 2147483648 bytes is 2048 × 1024 × 1024, the default written for a non-positive recommended
    /// value.
    /// </summary>
    private const long RecommendedHarvestStorageBytes = 2147483648L; // 2 GB

    /// <summary>
    /// Initializes a new instance of the <see cref="LowDiskSpaceSettingsViewModel"/> class.
    /// </summary>
    /// <param name="settingsProvider">A <see cref="IApplicationSettingsProvider"/>.</param>
    /// <param name="settings">A <see cref="ISettings"/>.</param>
    /// <param name="logger">The <see cref="ILogger"/>.</param>
    public LowDiskSpaceSettingsViewModel(IApplicationSettingsProvider settingsProvider, ISettings settings, ILogger<LowDiskSpaceSettingsViewModel> logger)
        : base(logger)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // Missing or non-positive stored values are replaced with defaults, and saved, before the
        // fields are filled, so the UI never shows zero.
        UpdateUnsetSettings(settings);

        UpdateUIFromSettings();

        IsDeveloperModeEnabled = ReservedApplicationSettings.GetDeveloperModeEnabled(settingsProvider);
    }

    /// <summary>
    /// Gets a value indicating whether developer mode is enabled.
    /// </summary>
    public bool IsDeveloperModeEnabled
    {
        get;
    }

    /// <summary>
    /// Any edit re-evaluates dirtiness, so typing a value back to its saved amount clears the dirty
    /// flag again.
    /// </summary>
    partial void OnMinimumFreeDiskSpaceMBChanged(string value)
    {
        IsDirty = HasChanges();
    }

    /// <summary>
    /// Gets a value indicating whether the minimum free disk space is valid.
    /// </summary>
    public bool IsMinimumFreeDiskSpaceValid => long.TryParse(MinimumFreeDiskSpaceMB, out var temp) && temp > 0L;

    partial void OnRecommendedFreeDiskSpaceMBChanged(string value)
    {
        IsDirty = HasChanges();
    }

    /// <summary>
    /// Gets a value indicating whether the recommended free disk space is valid.
    /// </summary>
    public bool IsRecommendedFreeDiskSpaceValid => long.TryParse(RecommendedFreeDiskSpaceMB, out var temp) && temp > 0L;

    /// <summary>
    /// Gets or sets the parent.
    /// </summary>
    public IPersistableSetupList Parent
    {
        get; private set;
    }

    /// <inheritdoc />
    public bool IsInvalid => !IsMinimumFreeDiskSpaceValid || !IsRecommendedFreeDiskSpaceValid;

    /// <inheritdoc />
    public void OnCreate(IPersistableSetupList parent)
    {
        this.Parent = parent;
    }

    /// <inheritdoc />
    public Task Save()
    {
        if (!IsDirty || IsInvalid)
        {
            return Task.CompletedTask;
        }

        // Text is converted from MB to bytes by multiplying by 1024 twice, so 100 becomes
        // 104857600; the parse cannot fail because IsInvalid was checked above.
        var recommmendedFreeSpaceBytes = long.Parse(RecommendedFreeDiskSpaceMB) * 1024L * 1024L;
        var minFreeSpaceBytes = long.Parse(MinimumFreeDiskSpaceMB) * 1024L * 1024L;

        Logger.LogInformation("Changing recommended free disk space from {0} to {1}", StorageHelper.GetBytesReadable(_settings.RecommendedFreeDiskSpaceBytes), recommmendedFreeSpaceBytes);
        Logger.LogInformation("Changing minimum free disk space from {0} to {1}", StorageHelper.GetBytesReadable(_settings.MinimumFreeDiskSpaceBytes), minFreeSpaceBytes);

        _settings.RecommendedFreeDiskSpaceBytes = recommmendedFreeSpaceBytes;
        _settings.MinimumFreeDiskSpaceBytes = minFreeSpaceBytes;
        _settings.Save();

        // Recomputed against the saved values instead of being set to false, so the parent's dirty
        // list is updated through OnIsDirtyChanged.
        IsDirty = HasChanges();

        return Task.CompletedTask;
    }

    /// <inheritdoc></inheritdoc>
    public void Undo()
    {
        UpdateUIFromSettings();
    }

    /// <summary>
    /// Gets the minimum free disk space in bytes.
    /// </summary>
    /// <param name="settings">The app settings.</param>
    /// <returns>The minimum free disk space in bytes.</returns>
    public static long GetMinimumFreeDiskSpaceBytes(ISettings settings)
    {
        // Static callers also get the defaults written, so they never read an unset value of zero.
        UpdateUnsetSettings(settings);
        return settings.MinimumFreeDiskSpaceBytes;
    }

    /// <summary>
    /// Gets the recommended free disk space in bytes.
    /// </summary>
    /// <param name="settings">The app settings.</param>
    /// <returns>The recommended free disk space in bytes.</returns>
    public static long GetRecommendedFreeDiskSpaceBytes(ISettings settings)
    {
        UpdateUnsetSettings(settings);
        return settings.RecommendedFreeDiskSpaceBytes;
    }

    private static void UpdateUnsetSettings(ISettings settings)
    {
        var shouldSaveSettings = false;

        // If the setting was not previously set, set the defaults
        if (settings.MinimumFreeDiskSpaceBytes <= 0L)
        {
            shouldSaveSettings = true;
            settings.MinimumFreeDiskSpaceBytes = MinimumHarvestStorageBytes;
        }

        if (settings.RecommendedFreeDiskSpaceBytes <= 0L)
        {
            shouldSaveSettings = true;
            settings.RecommendedFreeDiskSpaceBytes = RecommendedHarvestStorageBytes;
        }

        if (shouldSaveSettings)
        {
            settings.Save();
        }
    }

    private bool HasChanges()
    {
        // Text that does not parse counts as a change, so invalid input marks the item dirty.
        var sameMinFree =
            long.TryParse(MinimumFreeDiskSpaceMB, out var minFreeDiskSpaceMB) &&
            (minFreeDiskSpaceMB * 1024L * 1024L == _settings.MinimumFreeDiskSpaceBytes);
        var sameRecommendedFree =
            long.TryParse(RecommendedFreeDiskSpaceMB, out var recommendedFreeDiskSpaceMB) &&
            (recommendedFreeDiskSpaceMB * 1024L * 1024L == _settings.RecommendedFreeDiskSpaceBytes);
        return !sameMinFree || !sameRecommendedFree;
    }

    private void UpdateUIFromSettings()
    {
        // Integer division drops any part of a megabyte, so a stored 1.5 MB shows as 1 and then
        // makes HasChanges report a difference.
        RecommendedFreeDiskSpaceMB = (_settings.RecommendedFreeDiskSpaceBytes / 1024L / 1024L).ToString();
        MinimumFreeDiskSpaceMB = (_settings.MinimumFreeDiskSpaceBytes / 1024L / 1024L).ToString();
    }

    /// <summary>
    /// Called when the dirty changes.
    /// </summary>
    /// <param name="value">A value indicating whether is dirty.</param>
    partial void OnIsDirtyChanged(bool value)
    {
        // Until OnCreate sets Parent, dirty changes made in the constructor are not reported to
        // any list.
        if (Parent != null)
        {
            if (value)
            {
                Parent.AddDirtyChild(this);
            }
            else
            {
                Parent.RemoveDirtyChild(this);
            }
        }
    }

    /// <summary>
    /// Explicit implementation; it is null when the setup list does not also implement
    /// ISettingPanelItem.
    /// </summary>
    ISettingPanelItem IParentedSettingPanelItem.Parent => Parent as ISettingPanelItem;
}

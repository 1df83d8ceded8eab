/*
 * Loads application settings from a JSON file under the system special path and saves them back
 * when a shutdown message arrives. Load builds the provider from the file if it exists, or from an
 * empty dictionary otherwise, and the private constructor wires the shutdown handler. Save writes
 * only when the provider reports changes.
 */
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.Core.IO;
using Microsoft.Extensions.Logging;
using System;

namespace ELBELIA.Alta;

public class ApplicationSettingsManager : IApplicationSettingsManager
{
    private const string SettingsFileName = "settings.json";

    private readonly ILogger _logger;
    private readonly string _path;

    private ApplicationSettingsManager(IApplicationSettingsProvider provider, ILogger<ApplicationSettingsManager> logger)
    {
        _logger = logger;
        // Computed the same way as in Load, so saves go to the file that was read.
        _path = (string)MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.System).CombineWithFilePath(SettingsFileName);

        Provider = provider;

        WeakReferenceMessenger.Default.RegisterSafe<ShutdownMessage>(this, OnShutDownRequested);
    }

    public IApplicationSettingsProvider Provider { get; }

    public void Save()
    {
        if (!Provider.Dirty) return;

        try
        {
            Provider.Save(_path);
        }
        catch (Exception ex)
        {
            // Save failures are logged rather than thrown, so shutdown continues.
            _logger.LogError("Failed to save application settings: {0}.", ex.Message);
        }
    }

    public static ApplicationSettingsManager Load(ILogger<ApplicationSettingsManager> logger)
    {
        var path = MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.System).CombineWithFilePath(SettingsFileName);

        if (path.Exists)
        {
            var provider = ApplicationSettingsProvider.FromFile((string)path);
            return new ApplicationSettingsManager(provider, logger);
        }

        return new ApplicationSettingsManager(new ApplicationSettingsProvider(new Dictionary<string, string>()), logger);
    }

    private void OnShutDownRequested(object recipient, ShutdownMessage message)
    {
        Save();
        // Unregistering after the save keeps a repeated shutdown message from saving again.
        WeakReferenceMessenger.Default.Unregister<ShutdownMessage>(this);
    }
}

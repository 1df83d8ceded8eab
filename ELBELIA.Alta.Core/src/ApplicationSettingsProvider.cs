/*
 * Holds settings as a string dictionary, tracks whether any write changed it, and reads or writes
 * the whole dictionary as one JSON object.
 */
using Newtonsoft.Json;
using System.IO;

namespace ELBELIA.Alta;

/// <summary>
/// Provides an in-memory backing store for application settings.
/// Application will be responsible to manually save these settings.
/// </summary>
internal class ApplicationSettingsProvider : IApplicationSettingsProvider
{
    private readonly Dictionary<string, string> _settingsCache;

    public ApplicationSettingsProvider(Dictionary<string, string> settings)
    {
        _settingsCache = settings;
    }

    public bool Dirty { get; protected set; }

    public string ReadSetting(string key)
    {
        // Throws KeyNotFoundException for a missing key, while TryReadSetting returns null
        // instead.
        return _settingsCache[key];
    }

    public string? TryReadSetting(string key)
    {
        if (!_settingsCache.ContainsKey(key))
        {
            return null;
        }

        return _settingsCache[key];
    }

    public void WriteSetting(string key, string? value)
    {
        if (!Dirty)
        {
            // Once set, Dirty stays true here. With {"a":"1"}, writing "1" to "a" keeps it false,
            // while writing "2" or any new key sets it.
            Dirty = !_settingsCache.ContainsKey(key) || _settingsCache[key] != value;
        }

        _settingsCache[key] = value!;
    }

    public void Save(string path)
    {
        // The StreamWriter replaces any existing file content with the full dictionary.
        using var file = new StreamWriter(path);
        var serializer = JsonSerializer.Create();
        serializer.Serialize(file, _settingsCache);
    }

    public static ApplicationSettingsProvider FromFile(string path)
    {
        using var file = new StreamReader(path);
        using var reader = new JsonTextReader(file);
        var serializer = JsonSerializer.Create();
        var entries = serializer.Deserialize<Dictionary<string, string>>(reader);
        return new ApplicationSettingsProvider(entries!);
    }
}

/*
 * Gives scripts a small typed key-value store that is persisted as indented JSON in a single file.
 * SimpleSettings holds four concurrent dictionaries, one each for bool, double, int and string
 * values. SimpleSettingsStore wraps one instance, loads it when constructed and on refresh, and
 * writes it only when save is called. On a miss, a getter records the supplied default in memory,
 * so the next save also persists defaults that were only read. Each type keeps its own keys, so
 * the same key can hold both a bool and an int.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using DorneBex.Core;
using Newtonsoft.Json;

namespace ELBELIA.Plugins.Scripting
{
    /// <summary>
    /// An extension to the machine scripting host exposing helper methods for simple data storage between script runs.
    /// </summary>
    public static class ScriptDataModule
    {
        public class SimpleSettings
        {
            /// <summary>
            /// Json.NET calls this constructor during deserialization. A section that is absent
            /// from the file, or null there (nulls are ignored), therefore keeps its empty
            /// dictionary.
            /// </summary>
            public SimpleSettings()
            {
                NumericSettings = new ConcurrentDictionary<string, int>();
                DecimalSettings = new ConcurrentDictionary<string, double>();
                BoolSettings = new ConcurrentDictionary<string, bool>();
                TextSettings = new ConcurrentDictionary<string, string>();
            }

            public ConcurrentDictionary<string, bool> BoolSettings { get; set; }

            public ConcurrentDictionary<string, double> DecimalSettings { get; set; }

            public ConcurrentDictionary<string, int> NumericSettings { get; set; }

            public ConcurrentDictionary<string, string> TextSettings { get; set; }
        }

        public class SimpleSettingsStore
        {
            private readonly string _filePath;
            /// <summary>
            /// Starts empty, so a missing or empty file leaves a usable, empty store.
            /// </summary>
            private SimpleSettings _settings = new SimpleSettings();

            public SimpleSettingsStore(string filePath)
            {
                // An empty path is rejected the same way as null, with ArgumentNullException.
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentNullException(nameof(filePath));
                }

                _filePath = filePath;

                // The file is loaded right away, so malformed JSON makes the constructor throw,
                // because refresh catches nothing.
                refresh();
            }

            /// <summary>
            /// On a miss, the default is both stored and returned. For example, get_bool("x", true)
            /// on an empty store returns true, and a later get_bool("x", false) also returns true.
            /// </summary>
            public bool get_bool(string key, bool default_value)
            {
                if (try_get_value(key, _settings.BoolSettings, out var value))
                {
                    return value;
                }

                set_value(key, default_value, _settings.BoolSettings);
                return default_value;
            }

            public double get_float(string key, double default_value)
            {
                if (try_get_value(key, _settings.DecimalSettings, out var value))
                {
                    return value;
                }

                set_value(key, default_value, _settings.DecimalSettings);
                return default_value;
            }

            public int get_int(string key, int default_value)
            {
                if (try_get_value(key, _settings.NumericSettings, out var value))
                {
                    return value;
                }

                set_value(key, default_value, _settings.NumericSettings);
                return default_value;
            }

            public string get_string(string key, string default_value)
            {
                if (try_get_value(key, _settings.TextSettings, out var value))
                {
                    return value;
                }

                set_value(key, default_value, _settings.TextSettings);
                return default_value;
            }

            /// <summary>
            /// Replaces the whole in-memory state, discarding any unsaved changes, including
            /// defaults recorded by getters.
            /// </summary>
            public void refresh()
            {
                if (!File.Exists(_filePath))
                {
                    return;
                }

                var dataContent = File.ReadAllText(_filePath);
                // An empty file leaves the current in-memory settings unchanged instead of
                // clearing them.
                if (string.IsNullOrEmpty(dataContent))
                {
                    return;
                }

                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.Indented,
                };

                _settings = JsonConvert.DeserializeObject<SimpleSettings>(File.ReadAllText(_filePath), settings);
            }

            /// <summary>
            /// Overwrites the file with a snapshot of all four dictionaries; Indented formatting
            /// only matters here.
            /// </summary>
            public void save()
            {
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.Indented,
                };

                var json = JsonConvert.SerializeObject(_settings, settings);
                File.WriteAllText(_filePath, json);
            }

            /// <summary>
            /// A null value removes the key, so the next get_bool returns the caller's default
            /// again.
            /// </summary>
            public void set_bool(string key, bool? value)
            {
                if (value == null)
                {
                    remove_key(key, _settings.BoolSettings);
                    return;
                }

                set_value(key, value.Value, _settings.BoolSettings);
            }

            public void set_float(string key, double? value)
            {
                if (value == null)
                {
                    remove_key(key, _settings.DecimalSettings);
                    return;
                }

                set_value(key, value.Value, _settings.DecimalSettings);
            }

            public void set_int(string key, int? value)
            {
                if (value == null)
                {
                    remove_key(key, _settings.NumericSettings);
                    return;
                }

                set_value(key, value.Value, _settings.NumericSettings);
            }

            /// <summary>
            /// An empty string is treated like null and removes the key, so "" cannot be stored;
            /// the next get_string returns the default.
            /// </summary>
            public void set_string(string key, string value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    remove_key(key, _settings.TextSettings);
                    return;
                }

                set_value(key, value, _settings.TextSettings);
            }

            private void remove_key<T>(string key, ConcurrentDictionary<string, T> values)
            {
                // TryRemove does nothing when the key is absent, so removing an unknown key is
                // harmless.
                values.TryRemove(key, out _);
            }

            private void set_value<T>(string key, T value, ConcurrentDictionary<string, T> values)
            {
                // The indexer adds a new key or overwrites an existing one.
                values[key] = value;
            }

            /// <summary>
            /// On a miss, value is default(T); every getter here ignores it and uses its own
            /// default instead.
            /// </summary>
            private bool try_get_value<T>(string key, ConcurrentDictionary<string, T> values, out T value)
            {
                if (values.TryGetValue(key, out value))
                {
                    return true;
                }

                value = default(T);
                return false;
            }
        }
    }
}

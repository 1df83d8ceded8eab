/*
 * Holds device settings as named groups of name/value string pairs, one group per device module
 * name. It moves those settings between live devices, XML text and files. CreateSettings reads
 * formatted property values from a device and its modules, and LoadSettings parses them back
 * through each property's formatter and applies them. Serialize writes a root H2Settings element
 * with one group element per group and one child element per setting, and Deserialize reads that
 * same shape back. Clone and GetObjectData both go through that XML text. The constructor leaves
 * Settings null, so it must be assigned before the indexer, Set, Get or Diff are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;
using ELBELIA.Devices;
using Newtonsoft.Json;
using System.Xml.Linq;
using System.Globalization;

namespace ELBELIA.Devices.VCG
{
    public class H2Settings : ISerializable
    {
        public const string Filename = "H2Settings.xml";

        [JsonIgnore]
        private readonly ILogger _logger;

        public H2Settings(ILogger<H2Settings> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// This is computed by calling GetFromH2Settings on every read, so it reflects the current
        /// Settings.
        /// </summary>
        public DspTiltSettings DspTiltSettings { get => DspTiltSettings.GetFromH2Settings(this); }

        /// <summary>
        /// Searches the group's list linearly and returns the first setting whose name matches. A
        /// missing group or name gives null rather than an exception.
        /// </summary>
        public Setting this[string group, string name]
        {
            get
            {
                if (Settings.ContainsKey(group))
                {
                    foreach (var set in Settings[group])
                    {
                        if (set.Name == name)
                        {
                            return set;
                        }
                    }
                }
                return null;
            }
        }

        public Dictionary<string, List<Setting>> Settings { get; set; }

        /// <summary>
        /// The whole object is stored as its XML text under the single key H2Settings.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("H2Settings", this.Serialize());
        }

        /// <summary>
        /// Copies by round-tripping through XML text, so the clone shares no lists or Setting
        /// objects with the source.
        /// </summary>
        public static H2Settings Clone(H2Settings source, ILogger<H2Settings> logger)
        {
            return Deserialize(source.Serialize(), logger);
        }

        /// <summary>
        /// The device's own group is always recorded, even when its list is empty. A module is
        /// added only when it yields at least one setting. Because the indexer assigns rather than
        /// adds, a later module with an already used module name replaces the earlier entry.
        /// </summary>
        public static H2Settings CreateSettings(Device device, ILogger<H2Settings> logger)
        {
            var settings = new H2Settings(logger) { Settings = new Dictionary<string, List<Setting>>() };

            var deviceModuleSettings = CreateSettings((DeviceModule)device, logger);
            settings.Settings[deviceModuleSettings.Key] = deviceModuleSettings.Value;

            foreach (var module in device.DeviceModules.OfType<DeviceModule>())
            {
                var moduleSettings = CreateSettings(module, logger);
                if (moduleSettings.Value?.Count > 0)
                {
                    settings.Settings[moduleSettings.Key] = moduleSettings.Value;
                }
            }

            return settings;
        }

        /// <summary>
        /// A property is included when it is an IDevicePropertySetting or when the module reports
        /// it as a setting or as info. Values are written as strings in English units. A property
        /// without a formatter is skipped, and it is logged as an error only when it is a setting.
        /// </summary>
        public static KeyValuePair<string, List<Setting>> CreateSettings(DeviceModule device, ILogger<H2Settings> logger)
        {
            var ret = new List<Setting>();

            foreach (var p in device.RegisteredProperties.OfType<IDeviceSetting>())
            {
                if (p is not IDevicePropertySetting && !device.HasSetting(p) && !device.HasInfo(p))
                {
                    continue;
                }
                if (p.Formatter == null)
                {
                    if (device.HasSetting(p))
                    {
                        logger.LogError("Cannot serialize {0} because it does not have a formatter", p.Name);
                    }
                    continue;
                }
                var value = p.Formatter.GetValueAsString(p.Value, Units.English);
                ret.Add(new Setting(p.Name, value));
            }
            return new KeyValuePair<string, List<Setting>>(device.ModuleName, ret);
        }

        /// <summary>
        /// Each group element becomes one list keyed by its name attribute. Every descendant
        /// element of that group becomes a Setting named by the element's local name, holding its
        /// text. A repeated group name makes Dictionary.Add throw.
        /// </summary>
        public static H2Settings Deserialize(string xmlString, ILogger<H2Settings> logger)
        {
            var mainXml = XElement.Parse(xmlString);
            var set = new Dictionary<string, List<Setting>>();
            foreach (var grp in mainXml.Descendants("group"))
            {
                var name = (string)grp.Attribute("name");
                var lst = new List<Setting>();
                foreach (var i in grp.Descendants())
                {
                    lst.Add(new Setting(i.Name.LocalName, i.Value));
                }
                set.Add(name, lst);
            }
            return new H2Settings(logger) { Settings = set };
        }

        /// <summary>
        /// A missing file yields null rather than an exception, but malformed XML still throws from
        /// XElement.Parse.
        /// </summary>
        public static H2Settings FromFile(String filepath, ILogger<H2Settings> logger)
        {
            if (!File.Exists(filepath))
            {
                return null;
            }

            var xmlString = File.ReadAllText(filepath);
            return Deserialize(xmlString, logger);
        }

        /// <summary>
        /// Writes the XML to the file and also returns it. An empty path raises
        /// ArgumentNullException, the same as a null path.
        /// </summary>
        public static string Serialize(string filePath, H2Settings settings)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            var xml = settings.Serialize();
            File.WriteAllText(filePath, xml);
            return xml;
        }

        /// <summary>
        /// Reports each setting in this group whose value is absent or different in the other
        /// object. For example, a differing value gives "Gain: 1 -&gt; 2", and a missing one gives
        /// "Gain: 1".
        /// </summary>
        private static void AppendDifferences(H2Settings other, KeyValuePair<string, List<Setting>> grp, StringBuilder sb)
        {
            var groupSettings = grp.Value;
            foreach (var s in groupSettings)
            {
                if (!other.Settings.ContainsKey(grp.Key))
                {
                    sb.AppendLine($"{s.Name}: {s.Value}");
                    continue;
                }
                var otherSetting = other[grp.Key, s.Name];
                if (otherSetting == null || otherSetting.Value != s.Value)
                {
                    sb.AppendLine(otherSetting != null ? $"{s.Name}: {s.Value} -> {otherSetting.Value}" : s.Name + ": " + s.Value);
                }
            }
        }

        public T Get<T>(string group, DeviceProperty property)
        {
            return Get<T>(group, property.Name, property.Formatter);
        }

        /// <summary>
        /// With DefaultValueFormatter, the raw string is returned only when T is string; any other
        /// T gets default(T). Other formatters parse the stored text. If a DecimalValueFormatter
        /// throws FormatException, the text is parsed again as an invariant-culture double, so
        /// "2.5" gives 2.5. That boxed double only casts when T is double.
        /// </summary>
        public T Get<T>(string group, string propertyName, IDevicePropertyValueFormatter formatter)
        {
            Setting setting = this[group, propertyName];
            switch (formatter)
            {
                case DefaultValueFormatter:
                    if (typeof(T) == typeof(string))
                    {
                        return (T)((object)setting.Value);
                    }
                    return default;

                default:
                    T result;
                    try
                    {
                        result = (T)formatter.GetValueFromString(setting.Value);
                    }
                    catch (System.FormatException)
                    {
                        if (formatter is DecimalValueFormatter)
                        {
                            result = (T)((object)double.Parse(setting.Value, System.Globalization.CultureInfo.InvariantCulture));
                        }
                        else { throw; }
                    }
                    return result;
            }
        }

        /// <summary>
        /// The device's own group loads first, then each module's group, each looked up by module
        /// name.
        /// </summary>
        public void LoadSettings(Device device)
        {
            LoadSettings((DeviceModule)device);

            foreach (var module in device.DeviceModules.OfType<DeviceModule>())
            {
                LoadSettings(module);
            }
        }

        /// <summary>
        /// Settings are matched to properties by name, and duplicate names within a group make
        /// ToDictionary throw. A parse or set failure for one property is logged, and the loop
        /// moves on to the next property.
        /// </summary>
        public void LoadSettings(DeviceModule device)
        {
            if (!Settings.ContainsKey(device.ModuleName))
            {
                _logger.LogDebug("Could not find settings for {0}", device.ModuleName);
                return; // if no settings exist, then leave them alone
            }
            List<Setting> settings = Settings[device.ModuleName];
            if (settings == null)
            {
                return;
            }
            var dict = settings.ToDictionary(tuple => tuple.Name, tuple => tuple.Value);
            foreach (var s in device.RegisteredProperties.OfType<IDeviceSetting>())
            {
                // This uses the same filter as CreateSettings, except that info-only properties
                // are saved but never loaded back.
                if (s is not IDevicePropertySetting && !device.HasSetting(s)) { continue; }

                if (dict.ContainsKey(s.Name))
                {
                    try
                    {
                        object value = s.Formatter.GetValueFromString(dict[s.Name]);
                        device.TrySetPropertyValue(s.Name, value, true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to set setting {Setting} with value {Value}", s.Name, dict[s.Name]);
                    }
                }
                else
                {
                    _logger.LogWarning("Could not find a stored setting for {0}", s.Name);
                }
            }
        }

        /// <summary>
        /// Setting names become element names, so a name that is not a valid XML name makes
        /// XElement throw.
        /// </summary>
        public string Serialize()
        {
            var root = new XElement("H2Settings",
                                    from x in Settings
                                    select new XElement("group", new XAttribute("name", x.Key),
                                                                 from s in x.Value
                                                                 select new XElement(s.Name, s.Value)));
            return root.ToString();
        }

        /// <summary>
        /// Creates the group and the setting when they are missing; otherwise it overwrites the
        /// existing Setting in place. Either way, the indexer then returns the Setting holding the
        /// new value.
        /// </summary>
        public void Set(string group, string propertyName, string value)
        {
            Setting sett = this[group, propertyName];
            if (sett == null)
            {
                List<Setting> settings;
                if (Settings.ContainsKey(group))
                {
                    settings = Settings[group];
                }
                else
                {
                    settings = new List<Setting>();
                    Settings.Add(group, settings);
                }

                sett = new Setting(propertyName, value);
                settings.Add(sett);
            }
            sett.Value = value;
        }

        /// <summary>
        /// The comparison runs in one direction only. Groups and settings that exist only in the
        /// other object add nothing to the result.
        /// </summary>
        internal string Diff(H2Settings other)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var grp in Settings)
            {
                AppendDifferences(other, grp, sb);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Both Name and Value are plain strings, and Value holds the formatter's text form of the
        /// property value.
        /// </summary>
        public class Setting
        {
            public Setting() { }

            public Setting(string name, string stringValue)
            {
                Name = name;
                Value = stringValue;
            }

            public string Name { get; set; }
            public string Value { get; set; }
        }
    }
}

using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Plugin manifest as read from and written to JSON. Equality and hashing use only PluginId,
    /// PluginName and PluginToken.
    /// </summary>
    public class PluginManifest
    {
        public IList<string> AssembliesToPreload { get; set; }
        public ComponentDependency[] Dependencies { get; set; }
        public bool Disabled { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the fully qualified creator name.
        /// </summary>
        /// <value>The fully qualified creator name.</value>
        public string FullyQualifiedCreatorName { get; set; }

        /// <summary>
        /// The minimum Mirus version required to run this plugin.
        /// </summary>
        public Version MinimumMirusVersion { get; set; }

        public MirusPlatform MirusPlatform { get; set; }

        /// <summary>
        /// Gets the path to the manifest file, if known.
        /// </summary>
        [JsonIgnore]
        public string Path { get; internal set; }

        public string PluginAssemblyName { get; set; }
        public IList<string> PluginDataFiles { get; set; }
        public PluginFileType PluginFileType { get; set; }
        public Guid PluginId { get; set; }
        public string PluginImageRelativePath { get; set; }
        public string PluginInformationalVersion { get; set; }
        public string PluginName { get; set; }
        public string PluginToken { get; set; }
        public PluginType PluginType { get; set; }
        public bool PluginUninstall { get; set; }
        public Version PluginVersion { get; set; }
        public string RelativeInstallPath { get; set; }

        public string ScriptClassName { get; set; }
        public string ScriptFileName { get; set; }

        /// <summary>
        /// Returns a PluginManifest from a given file path.
        /// </summary>
        /// <param name="filepath">Path to the manifest file.</param>
        /// <returns>A plugin manifest.</returns>
        public static PluginManifest FromFile(string filepath)
        {
            // Reads the whole file into memory and records where it came from, so Path is set on
            // this path alone.
            var json = File.ReadAllText(filepath);
            var manifest = FromJson(json);
            manifest.Path = filepath;
            return manifest;
        }

        /// <summary>
        /// Returns a PluginManifest from a given json string.
        /// </summary>
        /// <param name="json">A JSON string.</param>
        /// <returns>A plugin manifest.</returns>
        public static PluginManifest FromJson(string json)
        {
            // These settings must match ToJson's, or versions, enums and platform values will not
            // round-trip. Null values are skipped, so absent fields keep their defaults.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Converters = new List<JsonConverter>
                {
                    new VersionConverter(),
                    new StringEnumConverter(),
                    new MirusPlatformConverter()
                }
            };

            // DeserializeObject returns null for input such as "null", and FromFile then fails
            // when it sets Path.
            return JsonConvert.DeserializeObject<PluginManifest>(json, settings);
        }

        /// <summary>
        /// Returns a PluginManifest from a stream.
        /// </summary>
        /// <param name="stream">A stream containing a serialized plugin manifest.</param>
        /// <returns>A plugin manifest.</returns>
        /// <remarks>
        /// The stream is not disposed by this class.
        /// </remarks>
        public static PluginManifest FromStream(Stream stream)
        {
            // The reader is not disposed, so the caller's stream stays open; it is read from its
            // current position to the end.
            var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();

            return FromJson(json);
        }

        /// <summary>
        /// Shortcut to create/overwrite a serialized version of the PluginManifest to the given filepath.
        /// </summary>
        /// <param name="filepath">Filepath to output the serialized PluginManifest.</param>
        /// <param name="manifest">A plugin manifest.</param>
        public static void Save(string filepath, PluginManifest manifest)
        {
            // Replaces any existing file at this path.
            File.WriteAllText(filepath, ToJson(manifest));
        }

        public static string ToJson(PluginManifest manifest)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore, Converters = new List<JsonConverter>
                {
                    new VersionConverter(),
                    new StringEnumConverter(),
                    new MirusPlatformConverter()
                }
            };

            // Indented output, with null properties left out of the file.
            return JsonConvert.SerializeObject(manifest, Formatting.Indented, settings);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;

            return Equals((PluginManifest)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply by 397 wrap on overflow instead of throwing.
                var hashCode = PluginId.GetHashCode();
                hashCode = hashCode * 397 ^ (PluginName != null ? PluginName.GetHashCode() : 0);
                hashCode = hashCode * 397 ^ (PluginToken != null ? PluginToken.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Shortcut to create/overwrite a serialized version of the PluginManifest to the given filepath.
        /// </summary>
        /// <param name="filepath">Filepath to output the serialized PluginManifest.</param>
        public void Save(string filepath)
        {
            Save(filepath, this);
        }

        /// <summary>
        /// Only identity fields are compared; versions, paths and the other settings are ignored.
        /// </summary>
        protected bool Equals(PluginManifest other)
        {
            return PluginId.Equals(other.PluginId)
                   && string.Equals(PluginName, other.PluginName)
                   && string.Equals(PluginToken, other.PluginToken);
        }

        #region Constants

        /// <summary>
        /// Manifest files use this extension; GetFileNameWithExtension adds it after the token.
        /// </summary>
        public const string Extension = ".json";
        public const string LicenseExtension = ".lic";

        /// <summary>
        /// The default value on plugin manifests that are not encrypted.
        /// </summary>
        public const string DEVELOPER_KEY_VALUE = "We Are Watching";

        /// <summary>
        /// The default value on plugin manifests that are encrypted.
        /// </summary>
        public string DeveloperKey { get; set; }

        #endregion
    }
}

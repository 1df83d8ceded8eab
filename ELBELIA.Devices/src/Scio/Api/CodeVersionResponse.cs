/*
 * Holds the reply to the code version query and derives, from the raw version string, a parsed
 * Version and a flag for logging-level support, caching each in a private field. Setting Version
 * clears the cached clean string and parsed version, so the next read of ParsedVersion runs the
 * regex and parse again. ParsedVersion, when it parses successfully, clears the cached flag so
 * SupportsLoggingLevel compares against the newly parsed version. Each derived value is computed
 * on first read, not during deserialization.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    public partial class CodeVersionResponse
    {
        private string _stringVersion;
        private string _cleanStringVersion;
        private Version _parsedVersion;
        private bool? _supportsLoggingLevel;

        [JsonProperty("firmware_version")]
        public string FirmwareVersion { get; set; }

        [JsonProperty("version")]
        public string Version
        {
            get => this._stringVersion;
            set
            {
                this._stringVersion = value;
                this._cleanStringVersion = null;
                this._parsedVersion = null;
            }
        }

        [JsonIgnore]
        private string CleanVersionString
        {
            get
            {
                if (this._cleanStringVersion != null)
                {
                    return this._cleanStringVersion;
                }

                var match = VersionRegex().Match(Version);
                this._cleanStringVersion = match.Success ? match.Groups[1].Value : null;

                return this._cleanStringVersion;
            }
        }

        [JsonIgnore]
        public Version ParsedVersion
        {
            get
            {
                if (this._parsedVersion != null)
                {
                    return this._parsedVersion;
                }

                // A trailing dot survives the regex, e.g. "v1.2." gives "1.2.", which TryParse
                // rejects, so the result stays null.
                if (!string.IsNullOrWhiteSpace(this._stringVersion) && System.Version.TryParse(this.CleanVersionString, out var version))
                {
                    this._parsedVersion = version;
                    this._supportsLoggingLevel = null;
                }

                return this._parsedVersion;
            }
        }


        [JsonIgnore]
        public bool? SupportsLoggingLevel
        {
            get
            {
                return this._supportsLoggingLevel ??
                       (this._supportsLoggingLevel = ParsedVersion != null ? (bool?)(ParsedVersion >= new Version(2, 18, 29, 1)) : null);
            }
        }


        /// <summary>
        /// Matches an optional leading v, then one to four digit runs, each optionally followed by
        /// a dot.
        /// </summary>
        [GeneratedRegex(@"^v?((?:\d+\.?){1,4})", RegexOptions.Compiled)]
        private static partial Regex VersionRegex();
    }
}

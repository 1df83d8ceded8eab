using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ELBELIA.Devices.Scio.Api;

/// <summary>
/// Represents the log level of the scanner server.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ServerLogLevel
{
    /// <summary>
    /// The EnumMember values are the strings sent to and read from the server, so they must match
    /// its spelling.
    /// </summary>
    [EnumMember(Value = "UNKNOWN")]
    Unknown,

    [EnumMember(Value = "DEBUG")]
    Debug,

    [EnumMember(Value = "INFO")]
    Info
}

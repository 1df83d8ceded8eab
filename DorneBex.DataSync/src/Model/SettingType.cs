using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model;

public enum SettingType
{
    /// <summary>
    /// JsonPropertyName has no effect on enum members, so these names are not guaranteed to be the
    /// serialized values.
    /// </summary>
    [JsonPropertyName("project")]
    Project,
    [JsonPropertyName("user")]
    User,
    [JsonPropertyName("offline")]
    Offline,
    /// <summary>
    /// Global settings are looked up, with GlobalUser and User, when a setting is read with no type.
    /// </summary>
    [JsonPropertyName("global")]
    Global,
    [JsonPropertyName("globalUser")]
    GlobalUser
}

using Newtonsoft.Json;

namespace DorneBex.DataSync.Model;

/// <summary>
/// Represents a member of a project
/// </summary>
public interface IProjectUser : IUintaData
{
    /// <summary>
    /// Gets the email address of the contact.
    /// </summary>
    [JsonProperty("email")]
    string Email { get; }
    /// <summary>
    /// Gets the user's name
    /// </summary>
    [JsonProperty("name")]
    string Name { get; }
    /// <summary>
    /// Role is written as its member name and not as a number, so renaming a Role member changes
    /// the JSON.
    /// </summary>
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [JsonProperty("role")]
    Role Role { get; }
}

using System;
using Newtonsoft.Json;

namespace DorneBex.Core.Licensing;

/// <summary>
/// Represents a license attribute on a license, such as an addon that is activated.
/// </summary>
public class LicenseAttribute
{
    /// <summary>
    /// Gets a value indicating whether the attribute is true or false.
    /// </summary>
    [JsonProperty("active", NullValueHandling = NullValueHandling.Ignore)]
    public bool Active { get; set; }

    /// <summary>
    /// Gets additional information about the attribute.
    /// </summary>
    [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
    public string Description { get; set; }

    /// <summary>
    /// Gets when the attribute expires.
    /// </summary>
    [JsonProperty("expirationdate", NullValueHandling = NullValueHandling.Ignore)]
    public DateTime? ExpirationDate { get; set; }

    /// <summary>
    /// Gets a value indicating whether the license is expired.
    /// </summary>
    [JsonIgnore]
    public bool IsExpired => ExpirationDate.HasValue && ExpirationDate.Value <= DateTime.Today;
}

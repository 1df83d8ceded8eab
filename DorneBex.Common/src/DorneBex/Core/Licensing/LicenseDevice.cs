using Newtonsoft.Json;

namespace DorneBex.Core.Licensing;

/// <summary>
/// Represents a device that has been activated on a license.
/// </summary>
public class LicenseDevice
{
    /// <summary>
    /// Gets the device guid of the device.
    /// </summary>
    [JsonProperty("machineid", NullValueHandling = NullValueHandling.Ignore)]
    public string DeviceId { get; set; }

    /// <summary>
    /// Gets the name of the device.
    /// </summary>
    [JsonProperty("machinename", NullValueHandling = NullValueHandling.Ignore)]
    public string DeviceName { get; set; }

    /// <summary>
    /// Gets the registration number of the device.
    /// </summary>
    [JsonProperty("regnum", NullValueHandling = NullValueHandling.Ignore)]
    public string RegistrationNumber { get; set; }
}

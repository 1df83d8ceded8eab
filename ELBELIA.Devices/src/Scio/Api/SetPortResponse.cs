using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    /// Response payload for setting the Scio port.
    /// </summary>
    public class SetPortResponse
    {
        /// <summary>
        /// Gets or sets the identifier of the Scio device.
        /// </summary>
        [JsonProperty("device_id")]
        public string DeviceId { get; set; }

        /// <summary>
        /// Gets or sets any error messages.
        /// </summary>
        [JsonProperty("err_msg")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the port that was used or tried to connect to the Scio.
        /// </summary>
        [JsonProperty("port")]
        public string Port { get; set; }

        /// <summary>
        /// Gets or sets whether the port was connected by the manual or automatically scanned by server code.
        /// </summary>
        [JsonProperty("port_defined_by")]
        public string PortDefinition { get; set; }

        /// <summary>
        /// Gets or sets whether the Scio is connected.
        /// </summary>
        [JsonProperty("scio_is_connected")]
        public bool? ScioIsConnected { get; set; }

        /// <summary>
        /// Gets or sets the temperature.
        /// </summary>
        [JsonProperty("temperature")]
        public double? Temperature { get; set; }
    }
}

using System.Globalization;
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    ///     Used for processing IsConnected responses from server.
    /// </summary>
    public class IsConnectedResponse
    {
        /// <summary>
        ///     The id of the connected device.
        /// </summary>
        [JsonProperty("device_id")]
        public string DeviceId { get; set; }

        /// <summary>
        ///     Any error messages that occurred while attempting to connect.
        /// </summary>
        [JsonProperty("err_msg")]
        public string ErrorMessage { get; set; }

        /// <summary>
        ///     The port that was used to successfully connect to the device.
        /// </summary>
        [JsonProperty("port")]
        public string Port { get; set; }

        /// <summary>
        ///     Whether the port has been manually or automatically via the server code.
        /// </summary>
        [JsonProperty("port_defined_by")]
        public string PortDefinition { get; set; }

        /// <summary>
        ///     Whether the server is connected to the scanner.
        /// </summary>
        [JsonProperty("scio_is_connected")]
        public bool? ScioIsConnected { get; set; }

        /// <summary>
        ///     The current temperature.
        /// </summary>
        [JsonProperty("temperature")]
        public double? Temperature { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Formats with the invariant culture so the value always uses a dot as the decimal
            // separator, e.g. 21.5 rather than "21,5", whatever the host's locale. A missing
            // temperature prints as an empty value, not as zero.
            string tempVal = Temperature.HasValue ? Temperature.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            // Each field goes on its own line as "Name:value". A null string or null flag prints
            // as nothing after the colon.
            return $"deviceID:{DeviceId}\nErrorMsg:{ErrorMessage}\n" +
                   $"Port:{Port}\nPortDefinition:{PortDefinition}\n" +
                   $"ScioIsConnected:{ScioIsConnected}\n" +
                   $"Temperature:{tempVal}";
        }
    }
}

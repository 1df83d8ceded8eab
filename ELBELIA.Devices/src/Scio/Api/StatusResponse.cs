using System.Globalization;
using Newtonsoft.Json;
namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    ///     Used for processing Status responses from server.
    /// </summary>
    public class StatusResponse
    {
        /// <summary>
        /// This is nullable, so a reply that leaves the flag out stays null and is not read as
        /// false.
        /// </summary>
        [JsonProperty("data_sync_enabled")]
        public bool? DataSyncEnabled { get; set; }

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
        /// Kept as the raw string from the server and never parsed, so any format passes through
        /// unchanged.
        /// </summary>
        [JsonProperty("last_data_sync")]
        public string LastDataSync { get; set; }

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
            // Uses the invariant culture so the decimal separator is always a dot, e.g. 21.5,
            // whatever the host's locale. A missing temperature gives an empty string.
            string tempVal = Temperature.HasValue ? Temperature.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            // Same layout as IsConnectedResponse, with the two sync fields added at the end. Null
            // values print as empty text after the colon.
            return $"deviceID:{DeviceId}\nErrorMsg:{ErrorMessage}\n" +
                   $"Port:{Port}\nPortDefinition:{PortDefinition}\n" +
                   $"ScioIsConnected:{ScioIsConnected}\n" +
                   $"Temperature:{tempVal}\n" +
                   $"LastDataSync:{LastDataSync}\n" +
                   $"DataSyncEnabled:{DataSyncEnabled}";
        }
    }
}

/*
 * Maps the connect reply's snake_case JSON fields to properties; the connection flag and
 * temperature are nullable, so they stay null when the reply omits them.
 */
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    public class ConnectResponse
    {
        [JsonProperty("device_id")]
        public string DeviceId { get; set; }
        [JsonProperty("err_msg")]
        public string ErrorMessage { get; set; }
        [JsonProperty("port")]
        public string Port { get; set; }
        [JsonProperty("port_defined_by")]
        public string PortDefinition { get; set; }
        [JsonProperty("scio_is_connected")]
        public bool? ScioIsConnected { get; set; }
        [JsonProperty("temperature")]
        public double? Temperature { get; set; }
    }
}

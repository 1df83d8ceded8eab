using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    /// Request payload for setting the Scio port.
    /// </summary>
    public class SetPortRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetPortRequest"/> class.
        /// </summary>
        /// <param name="serialPortName">Name of the serial port.</param>
        public SetPortRequest(string serialPortName)
        {
            // The port name is taken as given, without checks. The server's answer comes back in
            // SetPortResponse, with the port actually used and any error message.
            SerialPortName = serialPortName;
        }

        /// <summary>
        /// Gets or sets the name of the serial port.
        /// </summary>
        [JsonProperty("port_name")]
        public string SerialPortName { get; set; }
    }
}

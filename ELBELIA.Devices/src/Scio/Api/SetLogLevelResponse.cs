using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    /// Response json for setting the Server Log Level.
    /// </summary>
    public class SetLogLevelResponse
    {
        /// <summary>
        /// Gets or sets the level of the server's log.
        /// </summary>
        [JsonProperty("server_log_level")]
        public ServerLogLevel ServerLogLevel { get; set; }
    }
}

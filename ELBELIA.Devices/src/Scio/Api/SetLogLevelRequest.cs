using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    /// Request json for setting the ServerLogLevel.
    /// </summary>
    public class SetLogLevelRequest
    {
        /// <summary>
        /// There is no parameterless constructor, so Json.NET builds this type through this
        /// constructor and matches the parameter to the property by name.
        /// </summary>
        public SetLogLevelRequest(ServerLogLevel logLevel)
        {
            this.ServerLogLevel = logLevel;
        }

        /// <summary>
        /// Gets or sets the log level for the Scio API.
        /// </summary>
        [JsonProperty("server_log_level")]
        public ServerLogLevel ServerLogLevel { get; set; }
    }
}

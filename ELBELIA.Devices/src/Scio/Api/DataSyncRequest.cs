/*
 * Request body for the data sync call, serialized as a single enable flag.
 */
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    public class DataSyncRequest
    {
        [JsonProperty("enable")]
        public bool Enable { get; set; }
    }
}

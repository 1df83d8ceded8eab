/*
 * Reply to the data sync call, giving the resulting enabled state and a task name.
 */
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    public class DataSyncResponse
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
        [JsonProperty("task_name")]
        public string TaskName { get; set; }
    }
}

/*
 * Maps a self-test reply's JSON: a validity flag and a list of client reasons.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    public class SelfTestResponse
    {
        [JsonProperty("client_reasons")]
        public List<string> ClientReasons { get; set; }
        
        /// <summary>
        /// This is non-nullable, so a reply that lacks is_valid deserializes as false, not unknown.
        /// </summary>
        [JsonProperty("is_valid")]
        public bool IsValid { get; set; }
    }
}

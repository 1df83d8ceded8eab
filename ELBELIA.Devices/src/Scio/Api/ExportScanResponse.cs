/*
 * Reply to the scan export call, carrying the path of the produced zip file.
 */
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    public class ExportScanResponse
    {
        [JsonProperty("zip_path")]
        public string ZipPath { get; set; }
    }
}

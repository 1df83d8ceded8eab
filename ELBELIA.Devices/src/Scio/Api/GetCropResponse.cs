/*
 * Reply to the crop query: a crop name and its model names, which ScioApiClient strips of
 * "unified_" before returning.
 */
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    public class GetCropResponse
    {
        [JsonProperty("crop_name")]
        public string CropName { get; set; }

        [JsonProperty("models")]
        public string[] Models { get; set; }
    }
}

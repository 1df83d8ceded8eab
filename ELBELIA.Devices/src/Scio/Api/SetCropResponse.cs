using System.Collections.Generic;
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    /// Models is a list here, but GetModelsResponse uses an array for the same "models" field.
    /// </summary>
    public class SetCropResponse
    {
        /// <summary>
        /// Gets or sets the name of the crop.
        /// </summary>
        [JsonProperty("crop_name")]
        public string CropName { get; set; }

        /// <summary>
        /// Gets or sets the models.
        /// </summary>
        [JsonProperty("models")]
        public List<string> Models { get; set; }
    }
}

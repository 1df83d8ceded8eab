using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    /// Holds the JSON data for the response of the GetModels requests.
    /// </summary>
    public class GetModelsResponse
    {
        /// <summary>
        /// Holds the JSON data for each crop.
        /// </summary>
        public class CropInfo
        {
            /// <summary>
            /// Gets or sets the name of the crop.
            /// </summary>
            [JsonProperty("crop_name")]
            public string CropName { get; set; }

            /// <summary>
            /// Gets or sets the models available for the crop.
            /// </summary>
            [JsonProperty("models")]
            public string[] Models { get; set; }

            /// <summary>
            /// Gets or sets the date this data for this crop was last updated.
            /// </summary>
            [JsonProperty("updated_at")]
            public string UpdatedAt { get; set; }
        }

        /// <summary>
        /// Gets or sets the data for all the crops.
        /// </summary>
        [JsonProperty("crops")]
        public CropInfo[] Crops { get; set; }

        /// <summary>
        /// Gets or sets the current crop the scanner is set to.
        /// </summary>
        [JsonProperty("current_crop")]
        public string CurrentCrop { get; set; }

        /// <summary>
        /// Gets or sets the expiration date for the current license on the scanner.
        /// </summary>
        [JsonProperty("license_expired_at")]
        public string LicenseExpiredAt { get; set; }
    }
}

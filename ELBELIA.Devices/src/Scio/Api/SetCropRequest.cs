using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    /// Request payload for setting the Scio Crop that is selected.
    /// </summary>
    public class SetCropRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetCropRequest"/> class.
        /// </summary>
        public SetCropRequest()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SetCropRequest"/> class.
        /// </summary>
        /// <param name="cropName">Name of the crop.</param>
        public SetCropRequest(string cropName)
        {
            // The name is stored as given, without checks. A null name is sent as null in
            // "crop_name".
            CropName = cropName;
        }

        /// <summary>
        /// Gets or sets the name of the crop.
        /// </summary>
        [JsonProperty("crop_name")]
        public string CropName { get; set; }
    }
}

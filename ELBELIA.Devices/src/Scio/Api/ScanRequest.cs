using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio.Api
{
    /// <summary>
    /// Every field is nullable, so any that the caller leaves unset is sent as null unless the
    /// serializer is told to skip nulls.
    /// </summary>
    internal class ScanRequest
    {
        /// <summary>
        ///     (Optional)
        ///     Gets or sets the grain gage ID.
        /// </summary>
        [JsonProperty("grain_gage_id")]
        public string GrainGageId { get; set; }

        /// <summary>
        ///     (Optional)
        ///     Gets or sets the location latitude.
        /// </summary>
        [JsonProperty("location_lat")]
        public double? Latitude { get; set; }

        /// <summary>
        ///     Gets or sets the location longitude.
        /// </summary>
        [JsonProperty("location_long")]
        public double? Longitude { get; set; }

        /// <summary>
        ///     Gets or sets the custom identifier for the location (if specified).
        /// </summary>
        [JsonProperty("plot_id")]
        public string PlotId { get; set; }

        /// <summary>
        ///     Gets or sets the fields that make up the plot identifier.
        /// </summary>
        [JsonProperty("plot_id_fields")]
        public string[] PlotIdFields { get; set; }
    }
}

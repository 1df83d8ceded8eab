using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData
{
    /// <summary>
    /// The data describing the offset and rotation of a label.
    /// </summary>
    public record LabelOffsetData
    {
        /// <summary>
        /// Gets the horizontal offset.
        /// </summary>
        /// <value>The horizontal offset.</value>
        [JsonProperty("x")]
        public double? OffsetX { get; init; }

        /// <summary>
        /// Gets the vertical offset.
        /// </summary>
        /// <value>The vertical offset.</value>
        [JsonProperty("y")]
        public double? OffsetY { get; init; }

        /// <summary>
        /// Gets the rotation.
        /// </summary>
        /// <value>The rotation.</value>
        [JsonProperty("angle")]
        public double? Rotation { get; init; }
    }
}

using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData
{
    /// <summary>
    ///  The meta data describing the default value of a trait.
    /// </summary>
    public record DefaultValueMetaData
    {
        /// <summary>
        /// Gets a value indicating whether [automatic sequence].
        /// </summary>
        /// <value><c>true</c> if [automatic sequence]; otherwise, <c>false</c>.</value>
        [JsonProperty("sequence", NullValueHandling = NullValueHandling.Ignore)]
        public bool? AutoSequence { get; init; }

        /// <summary>
        /// Gets the default strategy.
        /// </summary>
        /// <value>The default strategy.</value>
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public DefaultValueStrategy? Strategy { get; init; }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>A user-specified value indicating the default value.</value>
        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public object? DefaultValue { get; init; }
    }
}

using Newtonsoft.Json;
using System;

namespace DorneBex.DataSync.Model.MetaData
{
    /// <summary>
    ///  The meta data describing the constraints and defaults of a numeric trait.
    /// </summary>
    public record NumericTraitMetaData
    {
        /// <summary>Gets the minimum value.</summary>
        /// <value>The minimum value.</value>
        [JsonProperty("min")]
        public long? MinValue { get; init; }

        /// <summary>Gets the maximum value.</summary>
        /// <value>The maximum value.</value>
        [JsonProperty("max")]
        public long? MaxValue { get; init; }

        /// <summary>Gets the increment.</summary>
        /// <value>The increment.</value>
        [JsonProperty("inc")]
        public int? Increment { get; init; }

        /// <summary>Gets the default value.</summary>
        /// <value>The default value.</value>
        [JsonProperty("default")]
        public long? DefaultValue { get; init; }

        /// <summary>
        /// Gets the maximum length. 
        /// </summary>
        /// <returns></returns>
        public int GetMaxLength()
        {
            // A null bound formats as an empty string and counts as 0, and the minus sign counts.
            // Min -100 and max 50 give 4, and two null bounds give 0.
            return Math.Max(MinValue.ToString()?.Length ?? 0, MaxValue.ToString()?.Length ?? 0);
        }
    }
}

using Newtonsoft.Json;
using System;

namespace DorneBex.DataSync.Model.MetaData
{
    /// <summary>
    ///  The meta data describing the constraints and defaults of a date trait.
    /// </summary>
    public record DateTraitMetaData
    {
        /// <summary>Gets the minimum date.</summary>
        /// <value>The minimum date.</value>
        [JsonProperty("minDate")]
        public DateTimeOffset? MinDate { get; init; }

        /// <summary>Gets the maximum date.</summary>
        /// <value>The maximum date.</value>
        [JsonProperty("maxDate")]
        public DateTimeOffset? MaxDate { get; init; }

        /// <summary>Gets the allow future date.</summary>
        /// <value>The allow future date.</value>
        [JsonProperty("allowFuture")]
        public bool? AllowFutureDate { get; init; }

        /// <summary>Gets the prevent past date.</summary>
        /// <value>The prevent past date.</value>
        [JsonProperty("preventPast")]
        public bool? PreventPastDate { get; init; }

        /// <summary>Gets whether the date is displayed as elapsed time.</summary>
        /// <value>The display as time ago.</value>
        [JsonProperty("elapsed")]
        public bool? DisplayAsTimeAgo { get; init; }

        /// <summary>Gets the type of the date.</summary>
        /// <value>The type of the date.</value>
        [JsonProperty("default")]
        public DateTraitDefaultType? DefaultDateType { get; init; }

        /// <summary>Gets the is record date.</summary>
        /// <value>The is record date.</value>
        [JsonProperty("recordDate")]
        public bool? IsRecordDate { get; init; }
    }
}

using Newtonsoft.Json;
using System.Text;

namespace DorneBex.DataSync.Model.MetaData
{
    /// <summary>
    ///  The meta data describing the constraints and defaults of a decimal trait.
    /// </summary>
    public record DecimalTraitMetaData
    {
        /// <summary>Gets the minimum value.</summary>
        /// <value>The minimum value.</value>
        [JsonProperty("min")]
        public double? MinValue { get; init; }

        /// <summary>Gets the maximum value.</summary>
        /// <value>The maximum value.</value>
        [JsonProperty("max")]
        public double? MaxValue { get; init; }

        /// <summary>Gets the increment.</summary>
        /// <value>The increment.</value>
        [JsonProperty("inc")]
        public double? Increment { get; init; }

        /// <summary>Gets the default value.</summary>
        /// <value>The default value.</value>
        [JsonProperty("default")]
        public double? DefaultValue { get; init; }

        /// <summary>Gets the precision.</summary>
        /// <value>The precision.</value>
        [JsonProperty("precision")]
        public int? Precision { get; init; }
    }

    public static class DecimalTraitMetaDataExtensions
    {
        /// <summary>
        /// Gets the format of a number for the desired precision.
        /// </summary>
        /// <param name="metaData">The meta data.</param>
        /// <returns></returns>
        public static string? GetPrecisionFormat(this DecimalTraitMetaData? metaData)
        {
            // A null record, an unset precision, or a precision of zero or less yields null, so
            // callers keep their default number format.
            if(metaData?.Precision == null || metaData.Precision <= 0) return null;

            // The leading "0" always shows an integer digit, and each "#" is an optional decimal
            // place. For precision 3 this builds "0.###", so 2.34567 shows as "2.346" and 1.5 as
            // "1.5".
            var sb = new StringBuilder("0.");
            for (var i = 0; i < metaData.Precision; i++)
            {
                sb.Append("#");
            }

            return sb.ToString();
        }
    }
}

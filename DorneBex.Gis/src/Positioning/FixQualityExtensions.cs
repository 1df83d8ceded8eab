namespace DorneBex.Gis.Positioning
{
    using Properties;

    /// <summary>
    /// Provides extension methods for the fix quality enumeration.
    /// </summary>
    public static class FixQualityExtensions
    {
        /// <summary>
        /// Returns a localized string representation of the enum member.
        /// </summary>
        /// <param name="fixQuality">The fix quality to localize.</param>
        /// <returns>A localized fix quality name.</returns>
        public static string ToDisplayString(this FixQuality fixQuality)
        {
            // Only the two RTK members have localized text here; any other member falls back to
            // its enum name, which is not localized.
            switch (fixQuality)
            {
                case FixQuality.RTK:
                    return Resources.RTKFix;
                case FixQuality.RTKFloat:
                    return Resources.RTKFloat;
                default:
                    // A value outside the defined members prints as its number through ToString.
                    return fixQuality.ToString();
            }
        }
    }
}

namespace DorneBex.Gis.Positioning
{
    using Properties;

    /// <summary>
    /// Provides extension methods for the fix type enumeration.
    /// </summary>
    public static class FixTypeExtensions
    {
        /// <summary>
        /// Returns a localized string representation of the enum member.
        /// </summary>
        /// <param name="fixType">The fix type to localize.</param>
        /// <returns>A localized fix type name.</returns>
        public static string ToDisplayString(this FixType fixType)
        {
            // Unknown uses a shared Unknown resource rather than a fix-type-specific one.
            switch (fixType)
            {
                case FixType.NotAvailable:
                    return Resources.FixTypeNotAvailable;
                case FixType.TwoDimensional:
                    return Resources.FixType2D;
                case FixType.ThreeDimensional:
                    return Resources.FixType3D;
                case FixType.Unknown:
                    return Resources.Unknown;
                default:
                    // Members without a case here, and undefined numeric values, are shown with
                    // their raw enum name or number and are not localized.
                    return fixType.ToString();
            }
        }
    }
}

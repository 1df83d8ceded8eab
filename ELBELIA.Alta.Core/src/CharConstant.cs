namespace ELBELIA.Alta
{
    /// <summary>
    /// A class for char constants.
    /// </summary>
    public static class CharConstant
    {
        /// <summary>
        /// A comma.
        /// </summary>
        public const char Comma = ',';

        /// <summary>
        /// A dash.
        /// </summary>
        public const char Dash = '-';

        /// <summary>
        /// The line feed.
        /// </summary>
        public const char LineFeed = '\n';

        /// <summary>
        /// The negative sign.
        /// </summary>
        public const char NegativeSign = '-';

        /// <summary>
        /// The period.
        /// </summary>
        public const char Period = '.';

        /// <summary>
        /// A space.
        /// </summary>
        public const char Space = ' ';
    }
}

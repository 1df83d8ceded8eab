namespace DorneBex.Wpf.Converters
{
    /// <summary>
    /// Contrast enum.
    /// </summary>
    public enum ContrastColor
    {
        /// <summary>
        /// Complement color for the text color.
        /// </summary>
        Text,

        /// <summary>
        /// Complement color for the surface color.
        /// </summary>
        Surface,

        /// <summary>
        /// Complement color for the icon color.
        /// </summary>
        Icon,

        /// <summary>
        /// Complement color for the divider color.
        /// </summary>
        Divider,

        /// <summary>
        /// Complement color for the alternate color.
        /// </summary>
        Alternate,
    }
}

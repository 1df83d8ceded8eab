namespace ELBELIA.Alta.Graphing
{
    /// <summary>
    /// Bar is 0 and Line is 1.
    /// </summary>
    public enum GraphTypes
    {
        /// <summary>
        /// Plots in bar chart format.
        /// </summary>
        Bar,
        /// <summary>
        /// Plots in linear format.
        /// </summary>
        Line,
    }
}

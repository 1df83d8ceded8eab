namespace ELBELIA.Alta
{
    /// <summary>
    /// Reserved names for quad providers.
    /// </summary>
    public static class ReservedQuadProviderNames
    {
        /// <summary>
        /// Names used to identify built-in quad providers; keep them distinct from plugin names.
        /// </summary>
        public const string Diagnostics = "Diagnostics";

        /// <summary>
        /// The name of the trait graph button.
        /// </summary>
        public const string Graph = "Graph";

        /// <summary>
        /// The name of the graph info button.
        /// </summary>
        public const string GraphInfo = "GraphInfo";

        /// <summary>
        /// The name of the plot list button.
        /// </summary>
        public const string List = "List";

        /// <summary>
        /// Reserved name for the notes quad.
        /// </summary>
        public const string Notes = "Notes";
        
        /// <summary>
        /// The name of the plot map button.
        /// </summary>
        public const string Spatial = "Map";

        /// <summary>
        /// Matches the harvest button TenKey name.
        /// </summary>
        public const string TenKey = "TenKey";
    }
}

namespace ELBELIA.Alta.Harvest
{
    /// <summary>
    /// Reserved names for harvest buttons.
    /// </summary>
    public static class ReservedHarvestButtonNames
    {
        /// <summary>
        /// The name of the combine observations button.
        /// </summary>
        public const string CombineObs = "Observations";
        /// <summary>
        /// These differ from the quad names: here Spatial is "Plot", while the quad Spatial is
        /// "Map".
        /// </summary>
        public const string Diagnostics = "Diagnostics";

        /// <summary>
        /// The name of the trait graph button.
        /// </summary>
        public const string Graph = "Graph";

        /// <summary>
        /// The name of the plot list button.
        /// </summary>
        public const string List = "List";

        /// <summary>
        /// The name of the quad screen button.
        /// </summary>
        public const string Quad = "Quad";

        /// <summary>
        /// The name of the individual plot entry screen button.
        /// </summary>
        public const string Relocate = "Relocate";

        /// <summary>
        /// The name of the plot map button.
        /// </summary>
        public const string Spatial = "Plot";

        /// <summary>
        /// The name of the data entry screen button.
        /// </summary>
        public const string TenKey = "TenKey";
    }
}

namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// This class contains the names of the reserved template names.
    /// </summary>
    public static class ReservedTemplates
    {
        /// <summary>
        /// Reserved template names; changing them stops existing templates with these names from
        /// matching.
        /// </summary>
        public static readonly string Harvest = "Harvest";

        public static readonly string NoteTaking = "NoteTaking";
    }
}

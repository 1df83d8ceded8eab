namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// The types of data the software is capable of storing.
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// Explicit values keep stored codes stable; do not renumber.
        /// </summary>
        Int = 0,
        Float = 1,
        DateTime = 2,
        String = 3,
    }
}

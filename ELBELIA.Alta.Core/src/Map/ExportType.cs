namespace ELBELIA.Alta.Map
{
    /// <summary>
    /// Types of File export for the  SD Mode
    /// <seealso cref="TraitExportType"/>
    /// </summary>
    public enum ExportType
    {
        /// <summary>
        /// Export all the data
        /// </summary>
        AllData,
        /// <summary>
        /// Export only plots belonging to 4 rows
        /// </summary>
        FourRowData,
        /// <summary>
        /// Export only plots belonging to 4 rows filled with empty space
        /// </summary>
        FourRowFiller
    }
}

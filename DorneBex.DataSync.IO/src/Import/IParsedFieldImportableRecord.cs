namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Defines a parsed row/item with a service provided type map and nesting behavior,
/// which can subsequently be mapped at create.
/// </summary>
public interface IParsedFieldImportableRecord: IImportableRecord
{
    /// <summary>
    /// Retrieves the value of the field matching the provided name as a boolean, if any.
    /// </summary>
    /// <param name="name">The field to return.</param>
    /// <returns>The value of the field as an instance of a ParsedFieldValue.</returns>
    Task<ParsedFieldValue<bool>> GetBoolean(string name);

    /// <summary>
    /// Retrieves all datetimes that can be derived from the field matching the properyty name specified in
    /// mapping type map.
    /// </summary>
    /// <param name="name">The field to return as date time value(s).</param>
    /// <returns>A collection of ParsedFieldValue instances that indicate the datetimes associated with the field.</returns>
    IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name);

    /// <summary>
    /// Retrieves all decimals that can be derived from the field matching the properyty name specified in
    /// mapping type map.
    /// </summary>
    /// <param name="name">The field to return as decimal value(s).</param>
    /// <returns>A collection of ParsedFieldValue instances that indicate the decimals associated with the field.</returns>
    IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name);
    
    /// <summary>
    /// Retrieves all geometries that can be derived from the field matching the properyty name specified in
    /// mapping type map.
    /// </summary>
    /// <param name="name">The field to return as geometry value(s).</param>
    /// <returns>A collection of ParsedFieldValue instances that indicate the geometries associated with the field.</returns>
    IAsyncEnumerable<ImportableGeometry> GetGeometry(string name);
    
    /// <summary>
    /// Retrieves all whole numbers that can be derived from the field matching the properyty name specified in
    /// mapping type map.
    /// </summary>
    /// <param name="name">The field to return as number value(s).</param>
    /// <returns>A collection of ParsedFieldValue instances that indicate the numbers associated with the field.</returns>
    IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name);

    /// <summary>
    /// Retrieves all strings that can be derived from the field matching the properyty name specified in
    /// mapping type map.
    /// </summary>
    /// <param name="name">The field to return as string value(s).</param>
    /// <returns>A collection of ParsedFieldValue instances that indicate the strings associated with the field.</returns>
    IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name);
}

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Indicates the means of import, where list evaluated in creation mode implies the caller will set individual
/// field values of a created record. When list is evaluated in mapped mode, imported records will have fields mapped
/// by name as defined by configuration.
/// </summary>
public enum ImportMode
{
    /// <summary>
    /// Field values will be set by the importer itself.
    /// </summary>
    Create,
    /// <summary>
    /// Field values will be set by importer caller.
    /// </summary>
    Mapped
}

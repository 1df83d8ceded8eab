namespace DorneBex.DataSync.Model;

/// <summary>
/// Names of traits that record naming treats specially.
/// </summary>
public static class ReservedTraits
{
    /// <summary>
    /// A trait with this name holds the record's name, unless the record type has label traits.
    /// </summary>
    public static string NameResource => "Name";
}

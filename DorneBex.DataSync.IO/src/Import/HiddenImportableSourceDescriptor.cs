namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// An <see cref="IImportableSource"/> that represents a folder, all its sub-folders, and its sources
/// </summary>
/// <param name="Id">Identifier</param>
/// <param name="Name">Common name</param>
public record HiddenImportableSourceDescriptor(
    string Id, 
    string Name) : ImportableSourceDescriptor(Id, Name, null)
{
    /// <summary>
    /// <see cref="HiddenImportableSourceDescriptor"/> representing the "Folder" type
    /// </summary>
    public readonly static HiddenImportableSourceDescriptor Folder = new("@Folder", "Folder");
}

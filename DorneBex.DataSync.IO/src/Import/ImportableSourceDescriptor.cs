namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Descriptor for an <see cref="IImportableSource"/>
/// </summary>
/// <param name="Id">Identifier of the source</param>
/// <param name="Name">Usually, the name of the file</param>
/// <param name="Description">Feature service layer name or ID</param>
/// <param name="DisplayName">Allow a friendly name that doesn't necessarily match the <paramref name="Name"/> to be displayed in the UI</param>
public record ImportableSourceDescriptor(
    string Id, 
    string Name, 
    string Description, 
    string? DisplayName = null) { }

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Descriptor for a URL based source
/// </summary>
/// <param name="SourceId">URL identifier</param>
/// <param name="SourceName">Name of the URL</param>
public record MappedImportableSourceDescriptor(
    string Id,
    string Name,
    string Description,
    string SourceId,
    string SourceName) : ImportableSourceDescriptor(Id, Name, Description)
{
}

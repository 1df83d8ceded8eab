namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Represents a provider of importable source instances.
/// </summary>
public interface IImportableSourceProvider
{
    /// <summary>
    /// Gets the name, if any, of the provider.
    /// </summary>
    string? Name { get; }
    /// <summary>
    /// Gets a list of importable sources that can be referenced within the bundle.
    /// When this list contains multiple items the provider is considered multi-layered.
    /// </summary>
    IReadOnlyList<string> Sources { get; }
    /// <summary>
    /// Retrieves an instance of an IImportableSource for use by the Import Wizard.
    /// </summary>
    /// <param name="name">The name of the source to instantiate.</param>
    /// <returns>An instance of a source that can be referenced later when creating an import.</returns>
    /// <exception cref="KeyNotFoundException">Thrown when a source with the specified name cannot be found.</exception>
    Task<IImportableSource> GetSource(string name);
    /// <summary>
    /// Gets feature information associated with the provider, if any.
    /// </summary>
    ImportOptions Options { get; }
}

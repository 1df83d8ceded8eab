/*
 * Plain settable manifest data, read from JSON elsewhere, with each string defaulting to empty
 * rather than null.
 */
namespace ScriptInstaller.Models;

public class InstallationManifestModel
{
    public string ConfigurationDirectoryName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string UniqueName { get; set; } = string.Empty;
}

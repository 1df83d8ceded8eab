namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents a data object that is used to pass information to the mapping system to create a new map.
/// </summary>
/// <param name="Name">
/// The name of the new map.
/// </param>
/// <param name="Description">
/// The description of the new map.
/// </param>
public record MapImportArguments(string Name, string Description);

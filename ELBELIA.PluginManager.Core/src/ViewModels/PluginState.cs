namespace ELBELIA.PluginManager.ViewModels;

/// <summary>
/// Enumeration used to track plugin active state.
/// </summary>
public enum PluginState
{
    /// <summary>
    /// A plugin can be installed yet inactive, so installed checks must accept both installed
    /// states.
    /// </summary>
    InstalledActive,
    InstalledInactive,
    Uninstalled,
}

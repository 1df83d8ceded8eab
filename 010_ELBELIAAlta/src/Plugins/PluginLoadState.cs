namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Lifecycle state of a plug-in.
    /// </summary>
    public enum PluginLoadState
    {
        NotLoaded,
        Failure,
        Loaded,
        NeedsToActivate,
        Disposed
    }
}

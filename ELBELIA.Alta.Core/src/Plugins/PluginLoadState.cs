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
        Disposed,
        /// <summary>Not loaded: its platform is not licensed here, or it is disabled.</summary>
        Skipped,
        // Names the plugin host (ELBELIA.Plugins) reads the values above under.
        Unloaded = NotLoaded,
        Failed = Failure,
        Ready = NeedsToActivate
    }
}

namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// How a plug-in is packaged and loaded.
    /// </summary>
    public enum PluginFileType
    {
        Python,
        Dll,
        BuiltIn
    }
}

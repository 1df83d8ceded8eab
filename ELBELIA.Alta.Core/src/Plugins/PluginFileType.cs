namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// How a plug-in is packaged and loaded.
    /// </summary>
    public enum PluginFileType
    {
        Python,
        Dll,
        BuiltIn,
        // Names the plugin host (ELBELIA.Plugins) and the plugin manager (ELBELIA.PluginManager.Core) read the values above under;
        // manifests carry the names above.
        Script = Python,
        Assembly = Dll,
        AssemblyOnDisk = Dll,
        CSharp = Dll,
        AssemblyBuiltIn = BuiltIn,
        Builtin = BuiltIn
    }
}

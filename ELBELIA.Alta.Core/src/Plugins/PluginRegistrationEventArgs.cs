namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Represents information related to a plugin being registered.
    /// </summary>
    public class PluginRegistrationEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes an instance of the <see cref="PluginRegistrationEventArgs"/> with the specified values.
        /// </summary>
        /// <param name="pluginObject">The plugin object instance.</param>
        /// <param name="pluginType">The plugin object interface type.</param>
        public PluginRegistrationEventArgs(IPlugin pluginObject, Type pluginType)
        {
            // Both values are fixed at construction; PluginType names the interface the plugin
            // provides.
            PluginObject = pluginObject;
            PluginType = pluginType;
        }

        /// <summary>
        /// Gets the plugin instance.
        /// </summary>
        /// <value>An instance of a plugin.</value>
        public IPlugin PluginObject { get; }

        /// <summary>
        /// Gets the type of the plugin interface.
        /// </summary>
        /// <value>The type of the plugin interface.</value>
        public Type PluginType { get; }
    }
}

namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Represents an exception thrown when a plugin is not registered.
    /// </summary>
    public class PluginNotRegisteredException : Exception
    {
        /// <summary>
        /// Thrown when a plugin is needed that has not been registered.
        /// </summary>
        public PluginNotRegisteredException()
        {
        }

        public PluginNotRegisteredException(string? message)
            : base(message)
        {
        }

        public PluginNotRegisteredException(string? message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

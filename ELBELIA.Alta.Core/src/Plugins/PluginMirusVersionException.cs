namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Represents an error that occurs when the Mirus version requirements are not met for
    /// the associated plugin.
    /// </summary>
    public class PluginMirusVersionException : Exception
    {
        /// <summary>
        /// Initializes an instance of the <see cref="PluginMirusVersionException"/> class with the default values.
        /// </summary>
        public PluginMirusVersionException()
        {
        }

        /// <summary>
        /// Initializes an instance of the <see cref="PluginMirusVersionException"/> class with the given error
        /// message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public PluginMirusVersionException(string? message) : base(message)
        {
        }

        /// <summary>
        /// Initializes an instance of the <see cref="PluginMirusVersionException"/> class with the given error
        /// message and inner exception.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public PluginMirusVersionException(string? message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

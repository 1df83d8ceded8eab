using System;

namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Represents an error that occurred during the loading operation.
    /// </summary>
    public class PluginLoadException : Exception
    {
        /// <summary>
        /// Initializes an instance of the <see cref="PluginLoadException"/> with the default values.
        /// </summary>
        public PluginLoadException()
        {
        }

        /// <summary>
        /// Initializes an instance of the <see cref="PluginLoadException"/> class with the supplied values.
        /// </summary>
        /// <param name="message">An error message.</param>
        public PluginLoadException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes an instance of the <see cref="PluginLoadException"/> class with the supplied values.
        /// </summary>
        /// <param name="message">An error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public PluginLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Represents an error thrown when a plugin is found to be corrupt.
    /// </summary>
    public class PluginCorruptException : Exception
    {
        /// <summary>
        /// Initializes an instance of the <see cref="PluginCorruptException"/> class using the supplied values.
        /// </summary>
        /// <param name="manifest">A PluginManifest instance which has been determined to be corrupt.</param>
        public PluginCorruptException(PluginManifest manifest)
        {
            Manifest = manifest;
        }

        /// <summary>
        /// Initializes an instance of the <see cref="PluginCorruptException"/> class using the supplied values.
        /// </summary>
        /// <param name="message">An explanatory message.</param>
        /// <param name="manifest">A PluginManifest instance which has been determined to be corrupt.</param>
        public PluginCorruptException(string? message, PluginManifest manifest) : base(message)
        {
            Manifest = manifest;

        }

        /// <summary>
        /// Initializes an instance of the <see cref="PluginCorruptException"/> class using the supplied values.
        /// </summary>
        /// <param name="message">An explanatory message.</param>
        /// <param name="innerException">The inner exception.</param>
        /// <param name="manifest">A PluginManifest instance which has been determined to be corrupt.</param>
        public PluginCorruptException(string? message, Exception innerException, PluginManifest manifest) : base(message, innerException)
        {
            Manifest = manifest;
        }

        /// <summary>
        /// Gets the plugin manifest instance associated with this exception.
        /// </summary>
        public PluginManifest Manifest { get; set; }

        /// <summary>
        /// Gets a list of the files that were expected but could not be found.
        /// </summary>
        public IList<string> MissingFiles { get; set; }
    }
}

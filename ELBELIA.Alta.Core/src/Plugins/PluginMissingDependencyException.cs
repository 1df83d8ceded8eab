namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Represents an error that occurred because a dependency manifest could not be found.
    /// </summary>
    /// <remarks>
    /// This type of exception will be thrown if the framework cannot locate a dependency manifest
    /// based on the value of a <see cref="ComponentDependency"/> element contained in the <see cref="PluginManifest"/>
    /// in use by an <see cref="IPlugin"/>.
    /// </remarks>
    public class PluginMissingDependencyException : Exception
    {
        /// <summary>
        /// Initializes an instance of the <see cref="PluginMissingDependencyException"/> class using the
        /// supplied values.
        /// </summary>
        /// <param name="missingManifests">A set of missing manifests.</param>
        public PluginMissingDependencyException(params ComponentDependency[] missingManifests)
        {
            // params lets callers list missing dependencies inline; calling with none gives an
            // empty array.
            MissingManifests = missingManifests;
        }

        /// <summary>
        /// Initializes an instance of the <see cref="PluginMissingDependencyException"/> class using the
        /// supplied values.
        /// </summary>
        /// <param name="message">An explanatory message.</param>
        /// <param name="missingManifests">A set of missing manifests.</param>
        public PluginMissingDependencyException(string? message, params ComponentDependency[] missingManifests) : base(message)
        {
            MissingManifests = missingManifests;
        }


        /// <summary>
        /// Initializes an instance of the <see cref="PluginMissingDependencyException"/> class using the
        /// supplied values.
        /// </summary>
        /// <param name="message">An explanatory message.</param>
        /// <param name="innerException">An <see cref="Exception"/> that contains the <see cref="Exception"/>
        /// that caused this exception to be raised.</param>
        /// <param name="missingManifests">A set of missing manifests.</param>
        public PluginMissingDependencyException(string? message, Exception innerException, params ComponentDependency[] missingManifests) : base(message, innerException)
        {
            // Read-only after construction, unlike the settable properties on
            // PluginCorruptException.
            MissingManifests = missingManifests;
        }

        /// <summary>
        /// Gets a list of missing component dependencies.
        /// </summary>
        /// <returns>A list of component dependencies.</returns>
        public ComponentDependency[] MissingManifests { get; }
    }
}

namespace ELBELIA.Alta.Plugins
{
    /// <summary>
    /// Provides extension methods for working with manifest objects.
    /// </summary>
    public static class PluginManifestExtensions
    {
        /// <summary>
        /// Gets the display version of the manifest.
        /// </summary>
        /// <param name="manifest">The manifest.</param>
        /// <returns>A string representation of the version.</returns>
        public static string GetDisplayVersion(this PluginManifest manifest)
        {
            // A null manifest gives null instead of throwing.
            if (manifest is null)
            {
                return null;
            }

            string informationalVersion = manifest.PluginInformationalVersion;
            // Prefers the informational version and falls back to PluginVersion when that is
            // empty. PluginVersion must then not be null.
            if (string.IsNullOrEmpty(informationalVersion))
            {
                // Version reports -1 for unset parts, and Version rejects negative parts, so each
                // is clamped to zero. For example "2.1" becomes "2.1.0".
                Version version = new Version(Math.Max(manifest.PluginVersion.Major, 0), Math.Max(manifest.PluginVersion.Minor, 0),
                    Math.Max(manifest.PluginVersion.Build, 0));
                informationalVersion = version.ToString(3);
            }

            return informationalVersion;
        }

        /// <summary>
        /// Gets the filename of the manifest.
        /// </summary>
        /// <param name="manifest">The manifest.</param>
        /// <returns>A file name with extension from the manifest.</returns>
        /// <remarks>
        /// This method emits a file name with the <see cref="PluginManifest.Extension"/> extension applied.
        /// </remarks>
        public static string GetFileNameWithExtension(this PluginManifest manifest)
        {
            // The file name comes from PluginToken, not PluginName; for example token "abc" gives
            // "abc.json".
            return $"{manifest.PluginToken}{PluginManifest.Extension}";
        }
    }
}

namespace ELBELIA.Alta
{
    /// <summary>
    /// An application settings provider.
    /// </summary>
    public interface IApplicationSettingsProvider
    {
        /// <summary>
        /// Whether there are unsaved changes.
        /// </summary>
        bool Dirty { get; }

        /// <summary>
        /// Read the named setting from the setting.
        /// </summary>
        /// <param name="key">The name of the setting.</param>
        /// <returns>The value of the setting.</returns>
        string ReadSetting(string key);

        /// <summary>
        /// Saves the setting file to a given path.
        /// </summary>
        /// <param name="path">The path to where the setting file is to be saved to.</param>
        void Save(string path);

        /// <summary>
        /// Attempts to read the named setting, returns null if not found.
        /// </summary>
        /// <param name="key">The name of the setting.</param>
        /// <returns>The value of the setting, or null if not found.</returns>
        string TryReadSetting(string key);

        /// <summary>
        /// Update the setting for the given name with the given value.
        /// </summary>
        /// <param name="key">The name of the setting.</param>
        /// <param name="value">The value to assign to the setting.</param>
        void WriteSetting(string key, string value);
    }
}

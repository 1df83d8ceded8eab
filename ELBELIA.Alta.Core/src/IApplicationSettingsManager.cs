namespace ELBELIA.Alta
{
    /// <summary>
    /// An application settings manager.
    /// </summary>
    public interface IApplicationSettingsManager
    {
        /// <summary>
        /// The provider.
        /// </summary>
        IApplicationSettingsProvider Provider { get; }
        
        /// <summary>
        /// Saves the settings.
        /// </summary>
        void Save();
    }
}

namespace ELBELIA.Alta
{
    /// <summary>
    /// Any application crashes that would met the criteria of being fatal or causing the app to close/restart
    /// should be of this exception type. This notifies the Launcher that an unknown error has
    /// occurred (notify about bugs!) and that it should restart Alta if that is the user settings.
    /// </summary>
    /// <seealso cref="System.Exception" />
    [Serializable]
    public class HarvestException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HarvestException" /> class.
        /// </summary>
        public HarvestException()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="HarvestException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public HarvestException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HarvestException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public HarvestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace ELBELIA.Alta.Cloud
{
    /// <summary>
    /// Exception indicating an email account is already registered.
    /// </summary>
    [Serializable]
    public class AlreadyExistsException : Exception
    {
        /// <inheritdoc/>
        public AlreadyExistsException()
        {
        }

        /// <inheritdoc/>
        public AlreadyExistsException(string? message) : base(message)
        {
        }

        /// <inheritdoc/>
        public AlreadyExistsException(string? message, Exception? innerException) : base(message, innerException)
        {
        }
    }
}

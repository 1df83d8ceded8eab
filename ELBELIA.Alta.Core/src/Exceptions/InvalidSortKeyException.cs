namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception indicating an invalid sort key
    /// </summary>
    public class InvalidSortKeyException : Exception
    {
        /// <inheritdoc/>
        public InvalidSortKeyException() : base()
        {
        }

        /// <inheritdoc/>
        public InvalidSortKeyException(string message) : base(message)
        {
        }

        /// <inheritdoc/>
        public InvalidSortKeyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

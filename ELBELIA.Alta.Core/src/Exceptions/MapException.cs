namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for map errors.
    /// </summary>
    public class MapException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="MapException"/>.
        /// </summary>
        /// <param name="message"></param>
        public MapException(string message) : base(message)
        {
            // ExceptionName is a string literal rather than nameof, so renaming the class leaves
            // it unchanged. Callers that read ExceptionName see this fixed text.
            ExceptionName = "MapException";
        }

        /// <summary>
        /// Construct an instance of <see cref="MapException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public MapException(string message, Exception innerException) : base(message, innerException)
        {
            // Kept identical to the single-argument constructor, so the name does not depend on
            // which overload was used.
            ExceptionName = "MapException";
        }
    }
}

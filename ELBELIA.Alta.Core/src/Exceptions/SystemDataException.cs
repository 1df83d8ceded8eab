namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for system data errors.
    /// </summary>
    public class SystemDataException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="SystemDataException"/>.
        /// </summary>
        /// <param name="message"></param>
        public SystemDataException(string message) : base(message)
        {
            // nameof ties this value to the type name at compile time.
            ExceptionName = nameof(SystemDataException);
        }

        /// <summary>
        /// Construct an instance of <see cref="SystemDataException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public SystemDataException(string message, Exception innerException) : base(message, innerException)
        {
            // Same value as the other constructor, with or without a wrapped cause.
            ExceptionName = nameof(SystemDataException);
        }
    }

}

namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for string data errors.
    /// </summary>
    public class StringDataException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="StringDataException"/>.
        /// </summary>
        /// <param name="message"></param>
        public StringDataException(string message) : base(message)
        {
            // nameof keeps this string in step with the class name.
            ExceptionName = nameof(StringDataException);
        }

        /// <summary>
        /// Construct an instance of <see cref="StringDataException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public StringDataException(string message, Exception innerException) : base(message, innerException)
        {
            // Same name as the other overload, so the inner exception does not affect
            // ExceptionName.
            ExceptionName = nameof(StringDataException);
        }
    }
}

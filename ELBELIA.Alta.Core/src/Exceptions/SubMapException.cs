namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for sub map errors.
    /// </summary>
    public class SubMapException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="SubMapException"/>.
        /// </summary>
        /// <param name="message"></param>
        public SubMapException(string message) : base(message)
        {
            // Overwrites any ExceptionName set by the base constructor.
            ExceptionName = nameof(SubMapException);
        }

        /// <summary>
        /// Construct an instance of <see cref="SubMapException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public SubMapException(string message, Exception innerException) : base(message, innerException)
        {
            // Kept equal to the single-argument overload.
            ExceptionName = nameof(SubMapException);
        }
    }
}

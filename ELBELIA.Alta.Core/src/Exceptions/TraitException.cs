namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for trait errors.
    /// </summary>
    public class TraitException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="TraitException"/>.
        /// </summary>
        /// <param name="message"></param>
        public TraitException(string message) : base(message)
        {
            // nameof keeps this value in step with a class rename.
            ExceptionName = nameof(TraitException);
        }

        /// <summary>
        /// Construct an instance of <see cref="TraitException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public TraitException(string message, Exception innerException) : base(message, innerException)
        {
            // Same name with or without an inner exception.
            ExceptionName = nameof(TraitException);
        }
    }
}

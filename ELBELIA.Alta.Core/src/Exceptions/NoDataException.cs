namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown from data calls that are child calls to data.
    /// This allows us to know an operations failure is due to a data
    /// issue, and not a follow on issue.
    /// 
    /// These Exceptions should not get exposed to the UI.
    /// </summary>
    public class NoDataException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="ELBELIA.Alta.Exceptions.NoDataException"/>.
        /// </summary>
        /// <param name="message"></param>
        public NoDataException(string message) : base(message)
        {
            // Catch sites can test for this type or this name to tell a data-layer failure from a
            // follow-on failure.
            ExceptionName = nameof(NoDataException);
        }

        /// <summary>
        /// Construct an instance of <see cref="ELBELIA.Alta.Exceptions.NoDataException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public NoDataException(string message, Exception innerException) : base(message, innerException)
        {
            // The inner exception keeps the original data-call failure, while this type marks it
            // as a data issue.
            ExceptionName = nameof(NoDataException);
        }
    }
}

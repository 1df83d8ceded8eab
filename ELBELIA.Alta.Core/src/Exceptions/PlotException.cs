namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for plot errors.
    /// </summary>
    public class PlotException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="PlotException"/>.
        /// </summary>
        /// <param name="message"></param>
        public PlotException(string message) : base(message)
        {
            // ExceptionName is assigned after the base constructor, so any value the base set is
            // overwritten.
            ExceptionName = nameof(PlotException);
        }

        /// <summary>
        /// Construct an instance of <see cref="PlotException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public PlotException(string message, Exception innerException) : base(message, innerException)
        {
            // Matches the single-argument overload, so the name is the same with or without an
            // inner exception.
            ExceptionName = nameof(PlotException);
        }
    }
}

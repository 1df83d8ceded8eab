namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for plot position errors.
    /// </summary>
    public class PlotPositionException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="PlotPositionException"/>.
        /// </summary>
        /// <param name="message"></param>
        public PlotPositionException(string message) : base(message)
        {
            // Subclasses also set ExceptionName after this constructor has run, so their value is
            // the one that remains.
            ExceptionName = nameof(PlotPositionException);
        }

        /// <summary>
        /// Construct an instance of <see cref="PlotPositionException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public PlotPositionException(string message, Exception innerException) : base(message, innerException)
        {
            // Assigned before any subclass constructor body runs, which may then reassign it.
            ExceptionName = nameof(PlotPositionException);
        }
    }
}

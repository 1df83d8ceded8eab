namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for plot position range errors.
    /// </summary>
    public sealed class PlotPositionRangeException : PlotPositionException
    {
        /// <summary>
        /// Construct an instance of <see cref="PlotPositionRangeException"/>.
        /// </summary>
        /// <param name="message"></param>
        public PlotPositionRangeException(string message) : base(message)
        {
            ExceptionName = nameof(PlotPositionException);
        }

        /// <summary>
        /// Construct an instance of <see cref="PlotPositionRangeException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public PlotPositionRangeException(string message, Exception innerException) : base(message, innerException)
        {
            ExceptionName = nameof(PlotPositionException);
        }
    }
}

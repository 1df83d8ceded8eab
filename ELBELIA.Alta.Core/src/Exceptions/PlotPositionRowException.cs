namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for plot position row errors.
    /// </summary>
    public sealed class PlotPositionRowException : PlotPositionException
    {
        /// <summary>
        /// Construct an instance of <see cref="PlotPositionRowException"/>.
        /// </summary>
        /// <param name="message"></param>
        public PlotPositionRowException(string message) : base(message)
        {
            ExceptionName = nameof(PlotPositionException);
        }

        /// <summary>
        /// Construct an instance of <see cref="PlotPositionRowException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public PlotPositionRowException(string message, Exception innerException) : base(message, innerException)
        {
            ExceptionName = nameof(PlotPositionException);
        }
    }
}

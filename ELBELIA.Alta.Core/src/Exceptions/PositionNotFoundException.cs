namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception indicating a cloud position was not found
    /// </summary>
    public sealed class PositionNotFoundException : AltaException
    {
        /// <inheritdoc/>
        public PositionNotFoundException(string message) : base(message)
        {
            // The inner exception here is nullable, unlike most sibling types, so either overload
            // may carry no cause.
            ExceptionName = nameof(PlotPositionException);
        }

        /// <inheritdoc/>
        public PositionNotFoundException(string message, Exception? innerException) : base(message, innerException)
        {
            ExceptionName = nameof(PlotPositionException);
        }
    }
}

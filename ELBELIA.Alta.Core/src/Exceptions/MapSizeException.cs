namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for map size errors.
    /// </summary>
    public sealed class MapSizeException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="MapSizeException"/>.
        /// </summary>
        /// <param name="message"></param>
        public MapSizeException(string message) : base(message)
        {
            // The literal must match the class name by hand. The sealed class has no subclasses
            // that could override this value.
            ExceptionName = "MapSizeException";
        }

        /// <summary>
        /// Construct an instance of <see cref="MapSizeException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public MapSizeException(string message, Exception innerException) : base(message, innerException)
        {
            // Same literal as the other constructor. Wrapping an inner exception does not change
            // the reported name.
            ExceptionName = "MapSizeException";
        }
    }
}

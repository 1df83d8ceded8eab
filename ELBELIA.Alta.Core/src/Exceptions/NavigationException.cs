namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for navigation errors.
    /// </summary>
    public class NavigationException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="NavigationException"/>.
        /// </summary>
        /// <param name="message"></param>
        public NavigationException(string message) : base(message)
        {
            // nameof follows a class rename at compile time, so this value tracks the type name.
            ExceptionName = nameof(NavigationException);
        }

        /// <summary>
        /// Construct an instance of <see cref="NavigationException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public NavigationException(string message, Exception innerException) : base(message, innerException)
        {
            // Set after the base constructor runs, so this value replaces whatever the base
            // assigned.
            ExceptionName = nameof(NavigationException);
        }
    }
}

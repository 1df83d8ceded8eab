namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for Template errors.
    /// </summary>
    public class TemplateException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="TemplateException"/>.
        /// </summary>
        /// <param name="message"></param>
        public TemplateException(string message) : base(message)
        {
            // ExceptionName is assigned after the base constructor completes.
            ExceptionName = nameof(TemplateException);
        }

        /// <summary>
        /// Construct an instance of <see cref="TemplateException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public TemplateException(string message, Exception innerException) : base(message, innerException)
        {
            // Kept equal to the single-argument overload, so the wrapped exception does not change
            // the name.
            ExceptionName = nameof(TemplateException);
        }
    }
}

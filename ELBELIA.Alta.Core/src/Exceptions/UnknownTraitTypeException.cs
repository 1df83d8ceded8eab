namespace ELBELIA.Alta.Exceptions
{
    /// <summary>
    /// Exception thrown for unknown trait type errors.
    /// </summary>
    public class UnknownTraitTypeException : AltaException
    {
        /// <summary>
        /// Construct an instance of <see cref="UnknownTraitTypeException"/>.
        /// </summary>
        /// <param name="message"></param>
        public UnknownTraitTypeException(string message) : base(message)
        {
            // nameof yields the type name, independent of the misspelled parameter in the other
            // overload.
            ExceptionName = nameof(UnknownTraitTypeException);
        }

        /// <summary>
        /// Construct an instance of <see cref="UnknownTraitTypeException"/>.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerExcetion"></param>
        public UnknownTraitTypeException(string message, Exception innerExcetion) : base(message, innerExcetion)
        {
            // The parameter name innerExcetion is part of the public signature for named-argument
            // callers, so renaming it can break those calls.
            ExceptionName = nameof(UnknownTraitTypeException);
        }
    }
}

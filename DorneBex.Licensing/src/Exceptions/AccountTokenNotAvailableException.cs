/*
 * Exception deriving directly from Exception, built from a message with or without the underlying
 * exception that caused it.
 */
using System;

namespace DorneBex.Licensing.Exceptions
{
    public class AccountTokenNotAvailableException : Exception
    {
        public AccountTokenNotAvailableException(string message, Exception innerException) : base(message, innerException) { }
        public AccountTokenNotAvailableException(string message) : base(message) { }
    }
}

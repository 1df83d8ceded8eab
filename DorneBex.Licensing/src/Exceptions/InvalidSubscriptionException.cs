/*
 * An InvalidOperationException subtype built from a message and, optionally, the underlying
 * exception that caused it.
 */
using System;

namespace DorneBex.Licensing.Exceptions;

public class InvalidSubscriptionException : InvalidOperationException
{
    public InvalidSubscriptionException(string message) : base(message) { }
    public InvalidSubscriptionException(string message, Exception innerException) : base(message, innerException) { }
}

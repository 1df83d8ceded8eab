/*
 * An InvalidOperationException subtype built from a message only.
 */
using System;

namespace DorneBex.Licensing.Exceptions;

public class InvalidRefreshTokenException : InvalidOperationException
{
    public InvalidRefreshTokenException(string message) : base(message) { }
}

/*
 * Message-only exception deriving directly from Exception, with no extra state.
 */
using System;

namespace DorneBex.Licensing.Exceptions;

public class NoActiveUserException : Exception
{
    public NoActiveUserException(string message) : base(message) { }
}

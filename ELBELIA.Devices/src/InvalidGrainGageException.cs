/*
 * Exception for an invalid grain gage; its three constructors pass message and inner exception to
 * Exception.
 */
using System;

namespace ELBELIA.Devices;

public class InvalidGrainGageException : Exception
{
    public InvalidGrainGageException()
    {
    }

    public InvalidGrainGageException(string message) : base(message)
    {
    }

    public InvalidGrainGageException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

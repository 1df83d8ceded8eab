using System;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Represents an import issue with the spatial reference or location
/// </summary>
public class CoordinateSystemException : ImportException
{
    /// <summary>
    /// Default constructor
    /// </summary>
    public CoordinateSystemException()
    {
    }

    /// <summary>
    /// Constructor supporting a message
    /// </summary>
    /// <param name="message"></param>
    public CoordinateSystemException(string message) : base(message)
    {
    }

    /// <summary>
    /// The inner exception may be null.
    /// </summary>
    public CoordinateSystemException(string message, Exception? innerException) : base(message, innerException)
    {
    }
}

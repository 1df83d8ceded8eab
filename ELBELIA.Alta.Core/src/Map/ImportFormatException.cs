using System;
using ELBELIA.Alta.Exceptions;

namespace ELBELIA.Alta.Map;

/// <summary>
/// Exception that gets thrown when incorrectly formatted data is being imported.
/// </summary>
public class ImportFormatException : AltaException
{
    /// <summary>
    /// ExceptionName is set in both constructors so that either form reports the same name.
    /// </summary>
    public ImportFormatException(string message) 
        : base(message)
    {
        ExceptionName = nameof(ImportFormatException);
    }

    public ImportFormatException(string message, Exception innerException) 
        : base(message, innerException)
    {
        ExceptionName = nameof(ImportFormatException);
    }
}

using System;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents an exception that is thrown when a provided plugin manifest file is invalid or corrupt.
/// </summary>
public class InvalidPluginManifestException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidPluginManifestException"/> class.
    /// </summary>
    public InvalidPluginManifestException() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidPluginManifestException"/> class with a specified error message.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public InvalidPluginManifestException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidPluginManifestException"/> class with a specified error message
    /// and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    /// <param name="innerException">The exception that is the cause of the current exception. If the innerException
    /// parameter is not null, the current exception is raised in a catch block that handles the inner exception.</param>
    public InvalidPluginManifestException(string message, Exception innerException) : base(message, innerException) { }
}

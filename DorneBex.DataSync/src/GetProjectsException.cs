namespace DorneBex.DataSync;

/// <inheritdoc />
/// <summary>
/// An exception for retrieving cloud projects
/// </summary>
public class GetProjectsException : Exception
{
    /// <inheritdoc />
    public GetProjectsException(string message) : base(message) {}

    /// <inheritdoc />
    public GetProjectsException(string message, Exception innerException) : base(message, innerException) {}
}

/*
 * Exception type that derives directly from Exception, not AltaException, so it has no
 * ExceptionName.
 */
namespace ELBELIA.Alta.Exceptions;

public class BadFileTypeException : Exception
{
	public BadFileTypeException() { }
	public BadFileTypeException(string message) : base(message) { }
	public BadFileTypeException(string message, Exception innerException) : base(message, innerException) { }
}

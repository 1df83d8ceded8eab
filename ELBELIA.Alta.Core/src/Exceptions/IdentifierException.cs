/*
 * AltaException subtype: the base constructor runs first, then ExceptionName is overwritten to
 * read IdentifierException.
 */
namespace ELBELIA.Alta.Exceptions;

public class IdentifierException : AltaException
{
	public IdentifierException(string message)
		: base(message)
	{
		ExceptionName = "IdentifierException";
	}

	public IdentifierException(string message, Exception innerException)
		: base(message, innerException)
	{
		ExceptionName = "IdentifierException";
	}
}

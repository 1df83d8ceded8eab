/*
 * Base exception that carries a name string next to its message; both constructors set
 * ExceptionName to the base name.
 */
using System.ComponentModel;

namespace ELBELIA.Alta.Exceptions;

public class AltaException : Exception
{
	public AltaException(string message)
		: base(message)
	{
		ExceptionName = "AltaException";
	}

	public AltaException(string message, Exception innerException)
		: base(message, innerException)
	{
		ExceptionName = "AltaException";
	}

	/// <summary>
	/// Settable so that a derived constructor can overwrite the value set here.
	/// </summary>
	[Localizable(false)]
	public string ExceptionName { get; set; }
}

using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals a null written to a column that does not allow null.
	/// </summary>
	public class NullColumnInvalidException : DatabaseException
	{

		public NullColumnInvalidException(string message) : base(message)
		{
		}

		public NullColumnInvalidException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

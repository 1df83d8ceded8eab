using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals a use of a table that does not exist.
	/// </summary>
	public class DatabaseTableDoesNotExistException : DatabaseException
	{

		public DatabaseTableDoesNotExistException(string message) : base(message)
		{
		}

		public DatabaseTableDoesNotExistException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

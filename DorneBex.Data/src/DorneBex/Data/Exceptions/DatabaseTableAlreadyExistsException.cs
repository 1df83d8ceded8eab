using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals the creation of a table that already exists.
	/// </summary>
	public class DatabaseTableAlreadyExistsException : DatabaseException
	{

		public DatabaseTableAlreadyExistsException(string message) : base(message)
		{
		}

		public DatabaseTableAlreadyExistsException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals an invalid path to the database file.
	/// </summary>
	public class InvalidDatabasePathException : DatabaseException
	{

		public InvalidDatabasePathException(string message) : base(message)
		{
		}

		public InvalidDatabasePathException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals an invalid database file name.
	/// </summary>
	public class InvalidDatabaseFileNameException : DatabaseException
	{

		public InvalidDatabaseFileNameException(string message) : base(message)
		{
		}

		public InvalidDatabaseFileNameException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

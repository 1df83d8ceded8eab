using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals an invalid database parameter, such as the encryption mode.
	/// </summary>
	public class InvalidDatabaseParameterException : DatabaseException
	{

		public InvalidDatabaseParameterException(string message) : base(message)
		{
		}

		public InvalidDatabaseParameterException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals a file that is not a database of the expected format.
	/// </summary>
	public class UnknownDatabaseFileFormatException : DatabaseException
	{

		public UnknownDatabaseFileFormatException(string message) : base(message)
		{
		}

		public UnknownDatabaseFileFormatException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

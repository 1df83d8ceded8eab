using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals that the database file is held by another connection or process.
	/// </summary>
	public class DatabaseFileSharingException : DatabaseException
	{

		public DatabaseFileSharingException(string message) : base(message)
		{
		}

		public DatabaseFileSharingException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

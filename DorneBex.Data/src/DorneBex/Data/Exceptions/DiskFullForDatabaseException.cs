using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals that the disk became full while writing the database.
	/// </summary>
	public class DiskFullForDatabaseException : DatabaseException
	{

		public DiskFullForDatabaseException(string message) : base(message)
		{
		}

		public DiskFullForDatabaseException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

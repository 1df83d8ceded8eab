using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals a record whose key duplicates one already stored.
	/// </summary>
	public class DuplicateRecordException : DatabaseException
	{

		public DuplicateRecordException(string message) : base(message)
		{
		}

		public DuplicateRecordException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals a write that breaks a primary key constraint.
	/// </summary>
	public class PrimaryKeyConstraintException : DatabaseException
	{

		public PrimaryKeyConstraintException(string message) : base(message)
		{
		}

		public PrimaryKeyConstraintException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

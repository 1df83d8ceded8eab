using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals a write that breaks a foreign key constraint.
	/// </summary>
	public class ForeignKeyConstraintException : DatabaseException
	{

		public ForeignKeyConstraintException(string message) : base(message)
		{
		}

		public ForeignKeyConstraintException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

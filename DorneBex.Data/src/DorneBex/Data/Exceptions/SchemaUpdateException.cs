using System;

namespace DorneBex.Data.Exceptions
{
	/// <summary>
	/// Signals that a schema update step or schema script failed.
	/// </summary>
	public class SchemaUpdateException : DatabaseException
	{

		public SchemaUpdateException(string message) : base(message)
		{
		}

		public SchemaUpdateException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

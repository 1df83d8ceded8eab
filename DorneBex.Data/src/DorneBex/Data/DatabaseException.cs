using System;

namespace DorneBex.Data
{
	/// <summary>
	/// Base of the data layer's exceptions; a provider's error handler maps engine errors to it or
	/// to one of its subclasses.
	/// </summary>
	public class DatabaseException : Exception
	{

		public DatabaseException(string message) : base(message)
		{
		}

		public DatabaseException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

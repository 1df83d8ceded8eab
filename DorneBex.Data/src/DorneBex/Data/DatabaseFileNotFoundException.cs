/*
 * DatabaseException subclass that passes a message, and optionally an inner exception, straight to
 * its base.
 */
using System;

namespace DorneBex.Data
{
	public class DatabaseFileNotFoundException : DatabaseException
	{

		public DatabaseFileNotFoundException(string message) : base(message)
		{
		}

		public DatabaseFileNotFoundException(string message, Exception innerException) : base(message, innerException)
		{
			
		}
	}
}

/*
 * A DatabaseException subtype with message-only and message-plus-inner-exception constructors,
 * adding no state of its own.
 */
using System;

namespace DorneBex.Data
{
	public class DatabaseFileAlreadyExistsException : DatabaseException
	{

		public DatabaseFileAlreadyExistsException(string message) : base(message)
		{
		}

		public DatabaseFileAlreadyExistsException(string message, Exception innerException) : base(message, innerException)
        {
            
        }
	}
}

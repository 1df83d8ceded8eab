/*
 * Exception type deriving from DatabaseException that carries only a message and an optional inner
 * exception.
 */
using System;

namespace DorneBex.Data
{
	public class DatabaseConnectionNotOpenException : DatabaseException
	{

		public DatabaseConnectionNotOpenException(string message) : base(message)
		{
		}

        public DatabaseConnectionNotOpenException(string message, Exception innerException) : base(message, innerException)
        {
            
        }
	}
}

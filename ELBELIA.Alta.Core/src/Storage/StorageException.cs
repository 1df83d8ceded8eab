/*
 * Defines a serializable exception for the storage namespace, with three constructors: no
 * arguments, a message, or a message plus an inner exception.
 */
using global::System;

namespace ELBELIA.Alta.Storage
{
	[Serializable]
	public class StorageException : Exception
	{
		public StorageException()
		{
		}

		public StorageException(string message)
			: base(message)
		{
		}

		public StorageException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}

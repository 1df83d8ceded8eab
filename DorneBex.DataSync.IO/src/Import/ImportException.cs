/*
 * Exception type for import failures, with the usual empty, message and
 * message-plus-inner-exception constructors.
 */
using System;

namespace DorneBex.DataSync.IO.Import
{
	public class ImportException : Exception
	{
		public ImportException()
		{
		}

		public ImportException(string message) : base(message)
		{
		}

		public ImportException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

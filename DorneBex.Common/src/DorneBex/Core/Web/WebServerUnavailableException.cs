/*
 * Exception for a web server that cannot be reached, with the three usual constructors: no
 * message, a message, or a message plus an inner cause.
 */
using System;

namespace DorneBex.Core.Web
{
	public class WebServerUnavailableException : Exception
	{
		public WebServerUnavailableException()
		{
		}

		public WebServerUnavailableException(string message)
			: base(message)
		{
		}

		public WebServerUnavailableException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}

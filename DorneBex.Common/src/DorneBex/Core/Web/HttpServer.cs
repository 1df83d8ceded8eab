/*
 * Synchronous HTTP helpers built on WebRequest. One is a HEAD probe that reports whether a server
 * answers, and the other is a POST that sends a byte payload and returns the response body as
 * text.
 */
using System.Net;
using System.IO;
using System;

namespace DorneBex.Core.Web;

public class HttpServer : IHttpServer
{
	public bool IsAvailable(Uri serverUri)
	{
		try
		{
			if (WebRequest.Create(serverUri) is HttpWebRequest request)
			{
				// The timeout is in milliseconds, so the probe waits at most three seconds.
				request.Timeout = 3000;
				request.Method = WebRequestMethods.Http.Head;

				using var response = request.GetResponse() as HttpWebResponse;

				if (response is not null)
				{
					var statusCode = (int)response.StatusCode;

					// Informational, success and redirect codes mean available. GetResponse throws
					// for most error statuses, and the catch turns those into false.
					if (statusCode is >= 100 and < 400)
						return true;

					if (statusCode is >= 500 and <= 510)
						return false;
				}
			}

			return false;
		}
		catch
		{
			// ignored
			return false;
		}
	}

	/// <summary>
	/// Unlike IsAvailable, nothing here is caught, so timeouts and error responses reach the caller
	/// as exceptions; timeout is in milliseconds.
	/// </summary>
	public string PostData(Uri postUri, byte[] data, int timeout, string contentType)
	{
		var request = WebRequest.Create(postUri);
		request.Method = WebRequestMethods.Http.Post;
		request.ContentType = contentType;
		request.ContentLength = data.Length;
		request.Timeout = timeout;

		using var outStream = request.GetRequestStream();
		
		if (outStream is null)
			return string.Empty;
			
		// ContentLength was set to data.Length, so the whole array is written before GetResponse
		// is called.
		outStream.Write(data, 0, data.Length);

		using var response = request.GetResponse();
		
		if (response is null)
			return string.Empty;
			
		using var inStream = response.GetResponseStream();
		
		if (inStream is null)
			return string.Empty;
			
		using var inStreamReader = new StreamReader(inStream);
		return inStreamReader.ReadToEnd();
	}
}

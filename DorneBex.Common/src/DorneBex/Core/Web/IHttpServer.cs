/*
 * Abstracts HTTP access: a reachability check for a server URI, and a post of raw bytes with a
 * timeout and content type that returns a string.
 */
using System;

namespace DorneBex.Core.Web;

public interface IHttpServer
{
	bool IsAvailable(Uri serverUri);
	string PostData(Uri postUri, byte[] data, int timeout, string contentType);
}

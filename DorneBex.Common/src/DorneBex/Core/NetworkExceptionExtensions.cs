/*
 * Decides whether an exception is a network failure. It checks the exception's type first, then
 * searches the inner exceptions of an aggregate exception. It also looks for fixed substrings in
 * the exception's type name and message, which is how Java-style errors are recognised.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Polly.CircuitBreaker;

namespace DorneBex.Core;

public static class NetworkExceptionExtensions
{
	private static readonly string[] NetworkKeywords = ["hostname", " host", "connect", "android_getaddrinfo"];

	public static bool IsNetworkException(this Exception ex)
	{
		// Any cancellation counts as a network failure here, not only a request timeout.
		if (ex is WebException or OperationCanceledException or HttpRequestException or BrokenCircuitException || ex.IsJavaNetworkException())
			return true;

		// Each inner exception goes back through this method, so nested aggregates are searched at
		// any depth; an aggregate with no inner exceptions gives false.
		if (ex is AggregateException aggregate)
			return aggregate.InnerExceptions.Any(IsNetworkException);

		return false;
	}

	public static bool IsJavaNetworkException(this Exception? ex)
	{
		if (ex is null)
			return false;

		if (ex.GetType().Name.ContainsIgnoreCase("UnknownHost"))
			return true;

		// The leading space in " host" keeps a bare "localhost" from matching.
		return NetworkKeywords.Any(keyword => ex.Message.ContainsIgnoreCase(keyword));
	}
}

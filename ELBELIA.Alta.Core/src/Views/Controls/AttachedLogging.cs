/*
 * An attached Logger property lets any DependencyObject carry its own ILogger, and extension
 * methods on DependencyObject send trace, debug, information, warning and error messages to it.
 * Every Log method looks the logger up through GetLogger on each call, so a logger swapped in
 * later takes effect at once. An element with no logger gets NullLogger.Instance, which discards
 * messages, so the calls need no null checks.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Windows;

namespace ELBELIA.Alta.Views.Controls
{
	/// <summary>
	/// Provides attached logging.
	/// </summary>
	public static class AttachedLogging
	{
		/// <summary>
		/// Registered without metadata, so the default is null and the value is not inherited: a
		/// logger set on a parent is not seen by its child elements, and each element needs its
		/// own.
		/// </summary>
		public static readonly DependencyProperty LoggerProperty = DependencyProperty.RegisterAttached(
			"Logger",
			typeof(ILogger),
			typeof(AttachedLogging));

		public static ILogger GetLogger(DependencyObject obj)
		{
			ILogger objectLogger = (ILogger)obj.GetValue(LoggerProperty);
			// Falling back to NullLogger.Instance means callers never receive null, even for
			// elements where no logger was ever set.
			return objectLogger ?? NullLogger.Instance;
		}

		public static void SetLogger(DependencyObject obj, ILogger value)
		{
			// Passing null clears the logger, and GetLogger then falls back to the discarding
			// NullLogger again.
			obj.SetValue(LoggerProperty, value);
		}

		public static void LogTrace(this DependencyObject obj, string message)
		{
			GetLogger(obj).LogTrace(message);
		}

		/// <summary>
		/// In the args overloads, message is a logging template; placeholders such as {Name} are
		/// filled from args in order.
		/// </summary>
		public static void LogTrace(this DependencyObject obj, string message, params object[] args)
		{
			GetLogger(obj).LogTrace(message, args);
		}

		/// <summary>
		/// The exception overloads attach the exception to the log entry alongside the message.
		/// </summary>
		public static void LogTrace(this DependencyObject obj, Exception exception, string message)
		{
			GetLogger(obj).LogTrace(exception, message);
		}

		public static void LogTrace(this DependencyObject obj, Exception exception, string message, params object[] args)
		{
			GetLogger(obj).LogTrace(exception, message, args);
		}

		public static void LogDebug(this DependencyObject obj, string message)
		{
			GetLogger(obj).LogDebug(message);
		}

		public static void LogDebug(this DependencyObject obj, string message, params object[] args)
		{
			GetLogger(obj).LogDebug(message, args);
		}

		public static void LogDebug(this DependencyObject obj, Exception exception, string message)
		{
			GetLogger(obj).LogDebug(exception, message);
		}

		public static void LogDebug(this DependencyObject obj, Exception exception, string message, params object[] args)
		{
			GetLogger(obj).LogDebug(exception, message, args);
		}

		public static void LogInformation(this DependencyObject obj, string message)
		{
			GetLogger(obj).LogInformation(message);
		}

		public static void LogInformation(this DependencyObject obj, string message, params object[] args)
		{
			GetLogger(obj).LogInformation(message, args);
		}

		public static void LogInformation(this DependencyObject obj, Exception exception, string message)
		{
			GetLogger(obj).LogInformation(exception, message);
		}

		public static void LogInformation(this DependencyObject obj, Exception exception, string message, params object[] args)
		{
			GetLogger(obj).LogInformation(exception, message, args);
		}

		public static void LogWarning(this DependencyObject obj, string message)
		{
			GetLogger(obj).LogWarning(message);
		}

		public static void LogWarning(this DependencyObject obj, string message, params object[] args)
		{
			GetLogger(obj).LogWarning(message, args);
		}

		public static void LogWarning(this DependencyObject obj, Exception exception, string message)
		{
			GetLogger(obj).LogWarning(exception, message);
		}

		public static void LogWarning(this DependencyObject obj, Exception exception, string message, params object[] args)
		{
			GetLogger(obj).LogWarning(exception, message, args);
		}

		public static void LogError(this DependencyObject obj, string message)
		{
			GetLogger(obj).LogError(message);
		}

		public static void LogError(this DependencyObject obj, string message, params object[] args)
		{
			GetLogger(obj).LogError(message, args);
		}

		public static void LogError(this DependencyObject obj, Exception exception, string message)
		{
			GetLogger(obj).LogError(exception, message);
		}

		public static void LogError(this DependencyObject obj, Exception exception, string message, params object[] args)
		{
			GetLogger(obj).LogError(exception, message, args);
		}
	}
}

/*
 * Routes unhandled exceptions to the logger and then closes the application after a message box.
 * Logging needs UseServices to run first; until then _logger is null and every log call is
 * skipped. Startup subscribes the domain, unobserved-task and fire-and-forget handlers. The fatal
 * handlers log, add detail for a NullReferenceException, flush Serilog, show the message and shut
 * down. Fire-and-forget errors are only logged and the application keeps running. Restart starts
 * the executable again and then shuts the current instance down.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AsyncAwaitBestPractices;
using ELBELIA.Alta.Properties;
using DorneBex.Core.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using JsonSerializer =
	System.Text.Json.JsonSerializer;

namespace ELBELIA.ServiceApp
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App
	{
		/// <summary>
		/// Stays null until UseServices is called, so exceptions raised earlier go unlogged.
		/// </summary>
		private Microsoft.Extensions.Logging.ILogger? _logger;
		private ILoggerFactory? _loggerFactory;

		public void UseServices(IServiceProvider serviceProvider)
		{
			_loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
			_logger = _loggerFactory.CreateLogger<App>();
		}
		
		public static void Restart()
		{
			// MainModule can be null; in that case no new process is started but the shutdown
			// below still runs.
			var exeProcess = Process.GetCurrentProcess().MainModule;
			if (exeProcess is not null)
				ProcessUtilities.Execute((string)((DirectoryPath)AppContext.BaseDirectory).CombineWithFilePath(exeProcess
					.FileName));

			// Runs whether or not a new instance was launched.
			Current.Shutdown();
		}

		/// <summary>
		/// Named by App.xaml's Startup: routes the exceptions the handlers below are written for (the
		/// dispatcher's own are wired in App.xaml).
		/// </summary>
		private void OnApplicationStartup(object sender, StartupEventArgs e)
		{
			AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
			TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
			SafeFireAndForgetExtensions.SetDefaultExceptionHandling(HandleSafeFireAndForgetException);
		}

		private void OnApplicationExit(object sender, ExitEventArgs e)
		{
			_logger?.LogInformation("Application exit");
		}

		/// <summary>
		/// Fire-and-forget failures are logged only; unlike the handlers below, this one does not
		/// end the application.
		/// </summary>
		private void HandleSafeFireAndForgetException(Exception error)
		{
			
			WriteExceptionToLog(error);
		}

		private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			WriteExceptionToLog(e.Exception);
			GetMoreInfoFromException(sender, e.Exception);
			DisplayErrorAndExit();
		}

		private void OnDispatcherUnhandledException(object sender,
			DispatcherUnhandledExceptionEventArgs e)
		{
			WriteExceptionToLog(e.Exception);
			GetMoreInfoFromException(sender, e.Exception);
			// Marking the exception handled stops WPF's default crash, so DisplayErrorAndExit
			// controls the message and the shutdown.
			e.Handled = true;
			DisplayErrorAndExit();
		}

		private void OnDomainUnhandledException(object sender,
			UnhandledExceptionEventArgs e)
		{
			// ExceptionObject is typed object and may not be an Exception; then nothing is logged,
			// but the application still exits.
			if (e.ExceptionObject is Exception ex)
			{
				WriteExceptionToLog(ex);
				GetMoreInfoFromException(sender, ex);
			}

			DisplayErrorAndExit();
		}

		private void DisplayErrorAndExit()
		{
			// Flushes and closes Serilog's static logger before the modal box blocks, so the
			// entries already written are persisted even if the process dies while the box is
			// open.
			Log.CloseAndFlush();
			MessageBox.Show(string.Format(Resource.App_DisplayErrorAndExit_An_unknown_error_has_occurred___0__will_now_close_, "Mirus"));
			Shutdown();
		}

		private void GetMoreInfoFromException(object sender, Exception exception)
		{
			// Extract more info if NullReferenceException
			if (exception is NullReferenceException)
			{
				// Runs only for NullReferenceException; any other exception type gets no extra
				// logging here.
				_logger?.LogError("Exception sender: {0}", sender);
				_logger?.LogInformation("Source: {0}", exception.Source);
				if (exception.InnerException is not null)
					_logger?.LogCritical(exception.InnerException, "Inner exception: {Exception}", exception.InnerException.Message);
			}
		}

		private void WriteExceptionToLog(Exception exception)
		{
			_logger?.LogCritical(exception, "Unhandled exception: {Message}", exception.Message);
		}
	}
}

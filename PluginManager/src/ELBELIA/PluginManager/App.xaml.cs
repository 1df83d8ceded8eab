/*
 * Logs unhandled exceptions from the dispatcher, the app domain, unobserved tasks and
 * fire-and-forget calls. All of these except fire-and-forget then show an error box and shut the
 * app down. GetMoreInfoFromException and OnApplicationExit use the logger with the null-forgiving
 * operator, so they expect UseServices to have run first.
 */
using AsyncAwaitBestPractices;
using Serilog;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Dapplo.Microsoft.Extensions.Hosting.Wpf;
using System.Globalization;

namespace ELBELIA.PluginManager;

public partial class App : Application
{
  //-------------------------------------------------------------------------------------------------------------
  #region Member Variables

  private ILogger? _logger;
  private ILoggerFactory? _loggerFactory;

  #endregion

  //-------------------------------------------------------------------------------------------------------------
  #region Public Functions
  #region Dependency Injection

  /// <summary>
  /// This method is auto-called in the YourAppNameProgram.cs file.
  /// </summary>
  /// <param name="serviceProvider">An instance of dependency injection's serviceProvider</param>
  public void UseServices(IServiceProvider serviceProvider)
  {
    // GetRequiredService throws when no ILoggerFactory is registered, instead of leaving the
    // logger null.
    _loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
    _logger = _loggerFactory.CreateLogger<App>();
  }

  #endregion
  #endregion
  //-------------------------------------------------------------------------------------------------------------
  #region Private Functions

  private void DisplayErrorAndExit()
  {
    // Serilog's static logger is flushed before the modal dialog blocks and Shutdown runs, so
    // buffered entries reach their sinks.
    Log.CloseAndFlush();
    // The resource format's placeholder is filled with the app name, using the current culture.
    MessageBox.Show(String.Format(CultureInfo.CurrentCulture, ELBELIA.Alta.Properties.Resource.App_DisplayErrorAndExit_An_unknown_error_has_occurred___0__will_now_close_, "Plugin Manager"));
    Shutdown();
  }

  private void GetMoreInfoFromException(object sender, Exception exception)
  {
    // Only a NullReferenceException gets extra detail (sender, Source and any inner exception).
    // Other exception types are logged only by WriteExceptionToLog.
    if (exception is NullReferenceException exceptionReferenceDetail)
    {
      _logger!.LogError("Exception sender: {0}", sender);
      _logger!.LogInformation("Source: {0}", exceptionReferenceDetail.Source);
      if (exceptionReferenceDetail.InnerException != null)
      {
        _logger!.LogCritical(exceptionReferenceDetail.InnerException, "Inner exception: {Exception}", exceptionReferenceDetail.InnerException.Message);
      }
    }
  }
  #endregion

  //-------------------------------------------------------------------------------------------------------------
  #region Event Handlers

  /// <summary>
  /// Named by App.xaml's Startup: routes the exceptions the handlers below are written for (the
  /// dispatcher's own are wired in App.xaml).
  /// </summary>
  private void OnApplicationStartup(object sender, StartupEventArgs e)
  {
    AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
    TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    // Fire-and-forget calls made without their own handler end up here, and their exceptions are
    // only logged, never fatal.
    SafeFireAndForgetExtensions.SetDefaultExceptionHandling(HandleSafeFireAndForgetException);
  }

  private void OnApplicationExit(object sender, ExitEventArgs e)
  {
    _logger!.LogInformation("Application exit");
  }

  private void HandleSafeFireAndForgetException(Exception error)
  {
    WriteExceptionToLog(error);
  }

  /// <summary>
  /// Raised when a faulted task's exception was never observed; it is treated as fatal like the
  /// other unhandled cases.
  /// </summary>
  private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
  {
    WriteExceptionToLog(e.Exception);
    GetMoreInfoFromException(sender, e.Exception);
    DisplayErrorAndExit();
  }

  private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
  {
    WriteExceptionToLog(e.Exception);
    GetMoreInfoFromException(sender, e.Exception);
    // Marking the event handled keeps WPF from ending the process itself, so DisplayErrorAndExit
    // controls the shutdown.
    e.Handled = true;
    DisplayErrorAndExit();
  }

  private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
  {
    // ExceptionObject is typed as object; if it is not an Exception, nothing is logged, but the
    // error box and shutdown still happen.
    if (e.ExceptionObject is Exception exception)
    {
      WriteExceptionToLog(exception);
      GetMoreInfoFromException(sender, exception);
    }
    DisplayErrorAndExit();
  }

  private void WriteExceptionToLog(Exception exception)
  {
    // If UseServices has not run yet, the exception is dropped silently instead of throwing inside
    // a handler.
    if (_logger == null)
      return;
    _logger!.LogCritical(exception);
  }

  #endregion
}

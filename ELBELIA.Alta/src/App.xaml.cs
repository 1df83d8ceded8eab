/*
 * Unhandled exceptions from the AppDomain, from unobserved tasks and from the WPF dispatcher are
 * each logged as critical. Serilog is then flushed, a localized message is shown and the
 * application shuts down. Fire-and-forget failures are only logged. Until UseServices supplies a
 * logger, WriteExceptionToLog writes nothing, but the message box and shutdown still happen.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using AsyncAwaitBestPractices;
using ELBELIA.Alta.Properties;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace ELBELIA.Alta;

/// <summary>
/// The field application; it logs what fails unhandled, tells the user and closes.
/// </summary>
public partial class App : Application
{
    private Microsoft.Extensions.Logging.ILogger? _logger;

    /// <summary>
    /// Until this runs, nothing is logged here; the message box is still shown.
    /// </summary>
    public void UseServices(IServiceProvider serviceProvider)
    {
        _logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<App>();
    }

    private void OnApplicationStartup(object sender, StartupEventArgs e)
    {
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        // This is set after Program's own default handler, so from startup on, fire-and-forget
        // failures go to WriteExceptionToLog instead of to that handler.
        SafeFireAndForgetExtensions.SetDefaultExceptionHandling(WriteExceptionToLog);
    }

    private void OnApplicationExit(object sender, ExitEventArgs e)
    {
        _logger?.LogInformation("Application exit");
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        WriteExceptionToLog(e.Exception);
        DisplayErrorAndExit();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WriteExceptionToLog(e.Exception);
        // Marking the exception handled stops WPF's default crash handling, so DisplayErrorAndExit
        // decides how the application ends.
        e.Handled = true;
        DisplayErrorAndExit();
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
        {
            WriteExceptionToLog(exception);
        }

        DisplayErrorAndExit();
    }

    private void DisplayErrorAndExit()
    {
        // The log is flushed before the modal box, because the box blocks until the user closes it
        // and the process ends soon after.
        Log.CloseAndFlush();
        MessageBox.Show(string.Format(CultureInfo.CurrentCulture, Resource.App_DisplayErrorAndExit_An_unknown_error_has_occurred___0__will_now_close_, "Mirus"));
        Shutdown();
    }

    private void WriteExceptionToLog(Exception exception)
    {
        _logger?.LogCritical(exception, "Unhandled exception: {Message}", exception.Message);
    }
}

using System.Collections.Concurrent;
using Destructurama;
using DorneBex.Core.IO;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Templates;

namespace ELBELIA.Alta;

/// <summary>
/// This class provides extensions to standardize the setup and initialization of logging in unified ELBELIA.Alta applications.
/// </summary>
public static class UnifiedLogging
{
    /// <summary>
    /// This method handles the setup and initialization of logging the way we prefer it to be handled.
    /// </summary>
    /// <param name="logDirectory">The directory where this log should be written to.</param>
    /// <param name="logName">The name of the log.</param>
    /// <param name="enableAbridgedLog">Enables a log that only writes <see cref="LogEventLevel.Information"/> and above.</param>
    /// <remarks>This initializer will create the log file [logName].txt in the log directory and, when the abridged log is enabled,
    /// the log file [logName]_abridged.txt in the same directory.</remarks>
    public static void ConfigureSerilog( DirectoryPath logDirectory, string logName, bool enableAbridgedLog = false)
    {
        var template = new ExpressionTemplate(
            "{@t:yyyy-MM-dd HH:mm:ss,fff} {UnifiedLogLevel} [{ThreadId:00}{#if ThreadName is not null}:{ThreadName}{#end}] {#if SourceContext is not null}{SourceContext}: {#end}{@m:lj}\r\n{@x}" );
        var logFileName = logName + ".txt";

        LoggerConfiguration loggerConfiguration = new LoggerConfiguration()
                     .MinimumLevel.Debug()
                     .Destructure.UsingAttributes( a =>
                     {
                         a.RespectLogPropertyIgnoreAttribute = true;
                         a.IgnoreNullProperties = true;
                     } ).Destructure.ToMaximumDepth( 5 )
                     .Enrich.WithThreadId()
                     .Enrich.WithThreadName()
                     .Enrich.With<UnifiedLogLevelEnricher>()
                     .WriteTo.Async( s =>
                                         s.PersistentFile( template, ( string )logDirectory.CombineWithFilePath( logFileName ), LogEventLevel.Verbose,
                                                           15728640, null, false, false, null, PersistentFileRollingInterval.Infinite, true, 20,
                                                           null, null, true, true, false ), 10000, true );

        if ( enableAbridgedLog )
        {
            var abridgeLogFileName = logName + "_abridged.txt";
            loggerConfiguration = loggerConfiguration
                                 .WriteTo.Async( s =>
                                                     s.PersistentFile( template, ( string )logDirectory.CombineWithFilePath( abridgeLogFileName ), LogEventLevel.Information,
                                                                       15728640, null, false, false, null, PersistentFileRollingInterval.Infinite, true, 20,
                                                                       null, null, true, true, false ), 10000, true );
        }

        Log.Logger = loggerConfiguration.CreateLogger();
        Log.Debug( "Serilog Configured." );
    }
}

class UnifiedLogLevelEnricher : ILogEventEnricher
{
    public void Enrich( LogEvent logEvent, ILogEventPropertyFactory propertyFactory )
    {
        if ( !_logLevelProperties.TryGetValue( logEvent.Level, out LogEventProperty? logLevelProperty ) )
            logLevelProperty = AddLogLevelProperty( logEvent.Level, propertyFactory );

        logEvent.AddPropertyIfAbsent( logLevelProperty );
    }

    public const string LogLevelPropertyName = "UnifiedLogLevel";

    private readonly ConcurrentDictionary<LogEventLevel, LogEventProperty> _logLevelProperties = new( Environment.ProcessorCount, 6 );

    private LogEventProperty AddLogLevelProperty( LogEventLevel logEventLevel, ILogEventPropertyFactory propertyFactory )
    {
        var level = logEventLevel switch
        {
            LogEventLevel.Verbose => "VRBOS",
            LogEventLevel.Debug => "DEBUG",
            LogEventLevel.Information => "INFO ",
            LogEventLevel.Warning => "WARN ",
            LogEventLevel.Error => "ERROR",
            LogEventLevel.Fatal => "FATAL"
        };

        LogEventProperty logLevelProperty = propertyFactory.CreateProperty( LogLevelPropertyName, level );
        _logLevelProperties.TryAdd( logEventLevel, logLevelProperty );

        return logLevelProperty;
    }
}

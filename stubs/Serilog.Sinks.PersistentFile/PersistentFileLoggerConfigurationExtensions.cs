// Stand-in for Serilog.Sinks.PersistentFile's PersistentFile sink: writes through Serilog.Sinks.File, rolling by size and interval.
using System.Text;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Sinks.File;

namespace Serilog;

public enum PersistentFileRollingInterval
{
    Infinite,
    Year,
    Month,
    Day,
    Hour,
    Minute,
}

public static class PersistentFileLoggerConfigurationExtensions
{
    /// <summary>
    /// Writes events to <paramref name="path"/>. Rolled files take the suffixes Serilog.Sinks.File gives
    /// them; preserveLogFilename, rollOnEachProcessRun and useLastWriteAsTimestamp are not acted on.
    /// </summary>
    public static LoggerConfiguration PersistentFile(
        this LoggerSinkConfiguration sinkConfiguration,
        ITextFormatter formatter,
        string path,
        LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
        long? fileSizeLimitBytes = 1L * 1024 * 1024 * 1024,
        LoggingLevelSwitch? levelSwitch = null,
        bool buffered = false,
        bool shared = false,
        TimeSpan? flushToDiskInterval = null,
        PersistentFileRollingInterval rollingInterval = PersistentFileRollingInterval.Infinite,
        bool rollOnFileSizeLimit = false,
        int? retainedFileCountLimit = 31,
        Encoding? encoding = null,
        FileLifecycleHooks? hooks = null,
        bool preserveLogFilename = true,
        bool rollOnEachProcessRun = true,
        bool useLastWriteAsTimestamp = false)
    {
        ArgumentNullException.ThrowIfNull(sinkConfiguration);
        return sinkConfiguration.File(
            formatter,
            path,
            restrictedToMinimumLevel: restrictedToMinimumLevel,
            fileSizeLimitBytes: fileSizeLimitBytes,
            levelSwitch: levelSwitch,
            buffered: buffered,
            shared: shared,
            flushToDiskInterval: flushToDiskInterval,
            rollingInterval: (RollingInterval)(int)rollingInterval,
            rollOnFileSizeLimit: rollOnFileSizeLimit,
            retainedFileCountLimit: retainedFileCountLimit,
            encoding: encoding,
            hooks: hooks);
    }
}

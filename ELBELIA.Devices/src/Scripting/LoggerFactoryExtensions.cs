/*
 * Creates script loggers whose underlying logger uses the fixed category name "ScriptRunner",
 * wrapped in ScriptLogger.
 */
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.Scripting
{
    public static class LoggerFactoryExtensions
    {
        public static IScriptLogger CreateScriptLogger(this ILoggerFactory loggerFactory)
        {
            return new ScriptLogger(loggerFactory.CreateLogger("ScriptRunner"));
        }
    }
}

/*
 * Log levels, numbered 0 to 5 in declared order.
 */
namespace DorneBex.Gis.Ntrip;

public enum LogLevel
{
    Info,
    Debug,
    Warn,
    Error,
    Fatal,
    AdvancedDebug
}

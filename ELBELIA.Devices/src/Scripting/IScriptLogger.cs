using System;
using JetBrains.Annotations;

namespace ELBELIA.Devices.Scripting;

/// <summary>
/// Represents a type that provides access to the Python logging API from .NET.
/// </summary>
[PublicAPI]
[LocalizationRequired(false)]
public interface IScriptLogger
{
    /// <summary>
    /// Gets a value indicating whether debug-level logging is enabled.
    /// </summary>
    bool IsDebugEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether error-level logging is enabled.
    /// </summary>
    bool IsErrorEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether fatal-level logging is enabled.
    /// </summary>
    bool IsFatalEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether info-level logging is enabled.
    /// </summary>
    bool IsInfoEnabled { get; }

    /// <summary>
    /// Gets a value indicating whether warn-level logging is enabled.
    /// </summary>
    bool IsWarnEnabled { get; }

    /// <summary>
    /// Logs a message and an associated exception
    /// with debug-level information.
    /// </summary>
    void Debug(object message, Exception exception);

    /// <summary>
    /// Logs a message with debug-level information.
    /// </summary>
    void Debug(object message);

    /// <summary>
    /// Formats the message template with the arguments before logging at debug level.
    /// </summary>
    void DebugFormatted(string messageTemplate, params object[] messageArguments);

    /// <summary>
    /// The format provider controls culture-sensitive formatting of the arguments.
    /// </summary>
    void DebugFormatted(IFormatProvider formatProvider, string messageTemplate, params object[] messageArguments);

    /// <summary>
    /// Logs a message and an associated exception
    /// with error-level information.
    /// </summary>
    void Error(object message, Exception exception);

    /// <summary>
    /// Logs a message with error-level information.
    /// </summary>
    void Error(object message);

    /// <summary>
    /// Formats the message template with the arguments before logging at error level.
    /// </summary>
    void ErrorFormatted(string messageTemplate, params object[] messageArguments);

    /// <summary>
    /// The format provider controls culture-sensitive formatting of the arguments.
    /// </summary>
    void ErrorFormatted(IFormatProvider formatProvider, string messageTemplate, params object[] messageArguments);

    /// <summary>
    /// Logs a message and an associated exception
    /// with fatal-level information.
    /// </summary>
    void Fatal(object message, Exception exception);

    /// <summary>
    /// Logs a message with fatal-level information.
    /// </summary>
    void Fatal(object message);

    /// <summary>
    /// Formats the message template with the arguments before logging at fatal level.
    /// </summary>
    void FatalFormatted(string messageTemplate, params object[] messageArguments);

    /// <summary>
    /// The format provider controls culture-sensitive formatting of the arguments.
    /// </summary>
    void FatalFormatted(IFormatProvider formatProvider, string messageTemplate, params object[] messageArguments);

    /// <summary>
    /// Logs a message and an associated exception
    /// with info-level information.
    /// </summary>
    void Info(object message, Exception exception);

    /// <summary>
    /// Logs a message with info-level information.
    /// </summary>
    void Info(object message);

    /// <summary>
    /// Formats the message template with the arguments before logging at info level.
    /// </summary>
    void InfoFormatted(string messageTemplate, params object[] messageArguments);

    /// <summary>
    /// The format provider controls culture-sensitive formatting of the arguments.
    /// </summary>
    void InfoFormatted(IFormatProvider formatProvider, string messageTemplate, params object[] messageArguments);

    /// <summary>
    /// Logs a message and an associated exception
    /// with warn-level information.
    /// </summary>
    void Warn(object message, Exception exception);

    /// <summary>
    /// Logs a message with warn-level information.
    /// </summary>
    void Warn(object message);

    /// <summary>
    /// Formats the message template with the arguments before logging at warn level.
    /// </summary>
    void WarnFormatted(string messageTemplate, params object[] messageArguments);

    /// <summary>
    /// The format provider controls culture-sensitive formatting of the arguments.
    /// </summary>
    void WarnFormatted(IFormatProvider formatProvider, string messageTemplate, params object[] messageArguments);
}

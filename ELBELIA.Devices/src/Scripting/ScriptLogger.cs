/*
 * Adapts IScriptLogger calls onto a Microsoft.Extensions.Logging ILogger, mapping Debug, Info,
 * Warn, Error and Fatal to the Debug, Information, Warning, Error and Critical levels. Every
 * message is turned into a finished string by ToString or string.Format before it is passed on.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;

namespace ELBELIA.Devices.Scripting
{
    /// <summary>
    /// A logger wrapper for internal and external consumption.
    /// </summary>
    public class ScriptLogger : IScriptLogger
    {
        /// <summary>
        /// Protected so derived loggers write through the same underlying logger.
        /// </summary>
        protected readonly ILogger _logger;

        public ScriptLogger(ILogger logger)
        {
            // A null logger becomes the no-op NullLogger, so later calls log nothing instead of
            // throwing.
            _logger = logger ?? NullLogger<ScriptLogger>.Instance;
        }

        /// <summary>
        /// Callers can test these flags to skip building messages that would be filtered out at
        /// that level.
        /// </summary>
        public bool IsDebugEnabled => _logger.IsEnabled(LogLevel.Debug);

        public bool IsInfoEnabled => _logger.IsEnabled(LogLevel.Information);

        public bool IsWarnEnabled => _logger.IsEnabled(LogLevel.Warning);

        public bool IsErrorEnabled => _logger.IsEnabled(LogLevel.Error);

        /// <summary>
        /// Fatal has no level of its own and maps to Critical.
        /// </summary>
        public bool IsFatalEnabled => _logger.IsEnabled(LogLevel.Critical);

        #region Methods

        /// <summary>
        /// ToString is called on the message, so a null message throws NullReferenceException.
        /// </summary>
        public void Debug(object message)
        {
            _logger.LogDebug(message.ToString());
        }

        /// <summary>
        /// The exception goes in as the logger's exception argument, kept apart from the message
        /// text.
        /// </summary>
        public void Debug(object message, Exception exception)
        {
            _logger.LogDebug(exception, message.ToString());
        }

        /// <summary>
        /// Formatting uses the current culture, and a template index with no matching argument
        /// throws FormatException; DebugFormatted("Weight {0} g", 12.5) logs "Weight 12.5 g" where
        /// the decimal separator is a point.
        /// </summary>
        public void DebugFormatted(string messageTemplate, params object[] messageArguments)
        {
            _logger.LogDebug(string.Format(messageTemplate, messageArguments));
        }

        /// <summary>
        /// Passing CultureInfo.InvariantCulture gives "12.5" for the same call whatever the current
        /// culture is.
        /// </summary>
        public void DebugFormatted(IFormatProvider formatProvider, string messageTemplate, params object[] messageArguments)
        {
            _logger.LogDebug(string.Format(formatProvider, messageTemplate, messageArguments));
        }

        public void Info(object message)
        {
            _logger.LogInformation(message.ToString());
        }

        public void Info(object message, Exception exception)
        {
            _logger.LogInformation(exception, message.ToString());
        }

        public void InfoFormatted(string messageTemplate, params object[] messageArguments)
        {
            _logger.LogInformation(string.Format(messageTemplate, messageArguments));
        }

        public void InfoFormatted(IFormatProvider formatProvider, string messageTemplate, params object[] messageArguments)
        {
            _logger.LogInformation(string.Format(formatProvider, messageTemplate, messageArguments));
        }

        public void Warn(object message)
        {
            _logger.LogWarning(message.ToString());
        }

        public void Warn(object message, Exception exception)
        {
            _logger.LogWarning(exception, message.ToString());
        }

        public void WarnFormatted(string messageTemplate, params object[] messageArguments)
        {
            _logger.LogWarning(string.Format(messageTemplate, messageArguments));
        }

        public void WarnFormatted(IFormatProvider formatProvider, string messageTemplate, params object[] messageArguments)
        {
            _logger.LogWarning(string.Format(formatProvider, messageTemplate, messageArguments));
        }

        public void Error(object message)
        {
            _logger.LogError(message.ToString());
        }

        public void Error(object message, Exception exception)
        {
            _logger.LogError(exception, message.ToString());
        }

        public void ErrorFormatted(string messageTemplate, params object[] messageArguments)
        {
            _logger.LogError(string.Format(messageTemplate, messageArguments));
        }

        public void ErrorFormatted(IFormatProvider formatProvider, string messageTemplate, params object[] messageArguments)
        {
            _logger.LogError(string.Format(formatProvider, messageTemplate, messageArguments));
        }

        public void Fatal(object message)
        {
            _logger.LogCritical(message.ToString());
        }

        public void Fatal(object message, Exception exception)
        {
            _logger.LogCritical(exception, message.ToString());
        }

        public void FatalFormatted(string messageTemplate, params object[] messageArguments)
        {
            _logger.LogCritical(string.Format(messageTemplate, messageArguments));
        }

        public void FatalFormatted(IFormatProvider formatProvider, string messageTemplate, params object[] messageArguments)
        {
            _logger.LogCritical(string.Format(formatProvider, messageTemplate, messageArguments));
        }

        #endregion
    }
}

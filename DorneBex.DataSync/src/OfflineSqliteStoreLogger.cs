/*
 * Decorates another logger so that each message's severity is lowered by LevelReduction steps
 * before it is forwarded. When a lowered message lands at Trace, the inner logger has Trace
 * disabled, and the static TraceEnabled flag is on, the formatted text goes to
 * System.Diagnostics.Trace instead.
 */
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync
{
	internal class OfflineSqliteStoreLogger : ILogger
	{
		public int LevelReduction { get; set; }

		public static bool TraceEnabled { get; set; }

		private readonly ILogger _innerLogger;

		public IDisposable BeginScope<TState>( TState state )
		{
			return _innerLogger.BeginScope( state );
		}

		public bool IsEnabled( LogLevel logLevel )
		{
			var newLogLevel = ReduceLogLevel( logLevel );
			return _innerLogger.IsEnabled( newLogLevel );
		}

		public void Log<TState>( LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter )
		{
			var newLogLevel = ReduceLogLevel( logLevel );
			if ( newLogLevel == LogLevel.Trace && !_innerLogger.IsEnabled( LogLevel.Trace ) && TraceEnabled ) {
				System.Diagnostics.Trace.WriteLine( formatter( state, exception ) );
			}
			else {
				_innerLogger.Log<TState>( newLogLevel, eventId, state, exception, formatter );
			}
		}

		/// <summary>
		/// Subtracts LevelReduction and floors at Trace. Example: Warning (3) with LevelReduction 2
		/// becomes Debug (1); with LevelReduction 5 it becomes Trace (0). Trace itself is returned
		/// unchanged.
		/// </summary>
		public LogLevel ReduceLogLevel( LogLevel level )
		{
			int intVal = (int)level;
			if ( intVal <= 0 ) {
				return level;
			}

			return (LogLevel)Math.Max( intVal - LevelReduction, 0 );
		}
	}
}

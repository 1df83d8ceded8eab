using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.Scripting;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Plugins.Scripting
{
	/// <summary>
	/// Container object for a script to access map extraction services asynchronously.
	/// </summary>
	public class ScriptMapDataExtractor
	{
		private readonly IMapDataExtractor _extractor;

		/// <summary>
		/// Initializes a new instance of the <see cref="ScriptMapDataExtractor"/> class.
		/// </summary>
		/// <param name="extractor">The data extractor.</param>
		public ScriptMapDataExtractor(IMapDataExtractor extractor)
		{
			_extractor = extractor;
		}

		/// <summary>
		/// Get the value of the identifier with the given name.
		/// </summary>
		/// <param name="identifier">The identifier.</param>
		/// <param name="range">The range.</param>
		/// <param name="row">The row.</param>
		/// <param name="comparison">The comparison.</param>
		/// <param name="format">The output format.</param>
		/// <returns>
		///   <see cref="string.Empty"/> if identifier is found but has no
		///   value, or <c>null</c> if identifier does not exist.
		/// </returns>
		public string get_identifier_value(string identifier, int range,
										   int row,
										   StringFilterComparison comparison = StringFilterComparison.GlobWildcard,
										   string format = "")
		{
			// Scripts call this synchronously, so the async lookup is blocked on for up to 5000 ms
			// plus padding.
			return ScriptAsyncHelper.ToSynchronous(async () =>
			{
				return await _extractor.GetIdentifierValue(
					new IdentifierDataKey(identifier, new PlotKey(range,row)),
					comparison,
					format);
			}, 5000);
		}

		/// <summary>
		/// Get the value of the trait with the given name.
		/// </summary>
		/// <param name="trait">The trait.</param>
		/// <param name="range">The range.</param>
		/// <param name="row">The row.</param>
		/// <param name="comparison">The comparison.</param>
		/// <param name="cycle">The cycle.</param>
		/// <param name="format">The output format.</param>
		/// <param name="rep_id">The repetitive id.</param>
		/// <returns>
		///   <see cref="string.Empty"/> if trait is found but has no
		///   value, or <c>null</c> if trait does not exist.
		/// </returns>
		public string get_trait_value(string trait, int range, int row,
									  StringFilterComparison comparison = StringFilterComparison.GlobWildcard,
									  DateTime? rep_id = null,
									  int cycle = 0,
									  string format = "")
		{
			// A null rep_id maps to RepetitiveId.None, and a cycle of 0 is passed through as
			// given.
			return ScriptAsyncHelper.ToSynchronous(async () =>
			{
				return await _extractor.GetTraitValue(
					new TraitDataKey(trait, (RepetitiveId?)rep_id ?? RepetitiveId.None, new PlotKey(range,row)),
					comparison,
					cycle,
					format);
			}, 5000);
		}

		internal static class ScriptAsyncHelper
		{
			public static T ToSynchronous<T>(Func<Task<T>> command, Int32 timeout)
			{
				// The culture is captured on the calling thread because the thread pool thread
				// that runs the command would otherwise format values with its own culture.
				CultureInfo culture = CultureInfo.CurrentCulture;
				CultureInfo cultureUi = CultureInfo.CurrentUICulture;

				// The task gets 500 ms more than the caller's timeout. Math.Min keeps the sum
				// within Int32, and Timeout.Infinite (-1) passes through unchanged. Example: 5000
				// becomes 5500.
				int maxTimeout = (Int32)Math.Min(
					(timeout == Timeout.Infinite)
						? (Int64)Timeout.Infinite
						: (Int64)timeout + ScriptAsyncHelper.TimeoutPadding,
					(Int64)Int32.MaxValue);

				using CancellationTokenSource timeoutTokenSource =
					new(maxTimeout);

				using CancellationTokenSource linkedTokenSource =
					CancellationTokenSource.CreateLinkedTokenSource(
						ScriptGlobals.CancellationToken,
						timeoutTokenSource.Token);

				// The command runs on the default scheduler so that blocking with GetResult does
				// not deadlock on a single-threaded synchronization context. Unwrap flattens the
				// Task<Task<T>> that StartNew returns.
				Task<T> task = ScriptAsyncHelper.Factory.StartNew(
					() =>
					{
						CultureInfo.CurrentCulture = culture;
						CultureInfo.CurrentUICulture = cultureUi;

						return command();
					},
					linkedTokenSource.Token).Unwrap();

				Task.WaitAny(new Task[] { task }, linkedTokenSource.Token);

				return task.ConfigureAwait(false).GetAwaiter().GetResult();
			}

			private const Int32 TimeoutPadding = 500;

			private static readonly TaskFactory Factory = new(
				CancellationToken.None,
				TaskCreationOptions.None,
				TaskContinuationOptions.None,
				TaskScheduler.Default);
		}
	}
}

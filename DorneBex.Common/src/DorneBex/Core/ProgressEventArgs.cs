/*
 * Immutable progress snapshot whose work count is capped at the total while the percentage comes
 * from the uncapped count.
 */
using System;

namespace DorneBex.Core
{
	public class ProgressEventArgs : EventArgs
	{
		public ProgressEventArgs(long current, long total)
			: this(current, total, string.Empty)
		{
		}

		public ProgressEventArgs(long current, long total, string status)
		{
			CurrentWork = current > total ? total : current;
			TotalWork = total;

			// The percentage uses the raw current value, so 150 of 100 gives CurrentWork 100 but
			// ProgressPercent 150; a total of zero or less gives 0 instead of dividing by zero.
			if (total <= 0)
				ProgressPercent = 0;
			else
				ProgressPercent = (double)current / total * 100;

			Status = status;
		}

		public long CurrentWork { get; }

		public double ProgressPercent { get; }

		public string Status { get; }

		public long TotalWork { get; }
	}
}

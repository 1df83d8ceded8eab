/*
 * Event data that pairs a GNSS device exception with a flag saying whether the error is fatal.
 */
using System;

namespace DorneBex.Gis.Devices
{
	public class GnssDeviceErrorEventArgs : EventArgs
	{
		public GnssDeviceErrorEventArgs(Exception exception, bool fatal = false)
		{
			Exception = exception;
			Fatal = fatal;
		}

		public Exception Exception { get; }

		public bool Fatal { get; }
	}
}

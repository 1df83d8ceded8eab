/*
 * Event data that reports a GNSS receiver's new fix quality together with its fix type, both set
 * when the object is created.
 */
using System;
using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Devices
{
	public class GnssFixQualityChangedEventArgs : EventArgs
	{
		public GnssFixQualityChangedEventArgs(FixQuality fixQuality, FixType fixType)
		{
			FixQuality = fixQuality;
			FixType = fixType;
		}

		public FixQuality FixQuality { get; }

		public FixType FixType { get; }
	}
}

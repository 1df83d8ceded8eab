/*
 * Event data carrying the new GNSS position status, set once at construction and read-only
 * afterwards.
 */
using System;

namespace DorneBex.Gis.Positioning
{
    public class GnssPositionStatusChangedEventArgs : EventArgs
    {
        public GnssPositionStatusChangedEventArgs( GnssPositionStatus positionStatus )
        {
            Status = positionStatus;
        }

        public GnssPositionStatus Status { get; }
    }
}

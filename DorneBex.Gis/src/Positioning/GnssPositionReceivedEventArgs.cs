/*
 * Event data carrying one GNSS position, set at construction and read-only afterwards.
 */
using System;

namespace DorneBex.Gis.Positioning
{
    public class GnssPositionReceivedEventArgs : EventArgs
    {
        public GnssPositionReceivedEventArgs( GnssPosition position )
        {
            Position = position;
        }

        public GnssPosition Position { get; }
    }
}

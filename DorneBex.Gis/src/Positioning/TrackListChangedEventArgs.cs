/*
 * Event data carrying the position a tracker accepted for adding to the track.
 */
using System;

namespace DorneBex.Gis.Positioning
{
    public class TrackListChangedEventArgs : EventArgs
    {
        public TrackListChangedEventArgs( GnssPosition added )
        {
            Added = added;
        }

        public GnssPosition Added { get; }
    }
}

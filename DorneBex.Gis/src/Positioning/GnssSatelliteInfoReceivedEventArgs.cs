using System;

namespace DorneBex.Gis.Positioning
{
    /// <summary>
    /// Carries a satellite summary produced from receiver sentences.
    /// </summary>
    public class GnssSatelliteInfoReceivedEventArgs : EventArgs
    {
        public GnssSatelliteInfoReceivedEventArgs( GnssSatelliteInfo gnssSatelliteInfo )
        {
            GnssSatelliteInfo = gnssSatelliteInfo;
        }

        public GnssSatelliteInfo GnssSatelliteInfo { get; }
    }
}

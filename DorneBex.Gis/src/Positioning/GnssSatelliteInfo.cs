/*
 * Builds a satellite list either from a given sequence or from parsed GSV and GSA sentences. The
 * NMEA path first merges the satellites in view from GSV and sums the reported counts per talker.
 * It then marks the satellites GSA lists as in use, adding placeholder entries for any not seen in
 * view. SatellitesInFix filters on the used flag, and ToString renders a text summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorneBex.Gis.Nmea;

namespace DorneBex.Gis.Positioning
{
    public sealed class GnssSatelliteInfo
    {
        private readonly List<Satellite> _satellites;

        public GnssSatelliteInfo( IEnumerable<Satellite> satellites )
        {
            _satellites = new List<Satellite>( satellites );
        }

        internal GnssSatelliteInfo( IEnumerable<NmeaStringGsa> gsaStrings, IEnumerable<NmeaStringGsv> gsvStrings )
        {
            _satellites = new List<Satellite>();

            // Holds the previous GSV sentence's talker. A count is added only when the talker
            // changes, since sentences within one group repeat the total. For example, GP, GP and
            // GL with totals 12, 12 and 8 give 20.
            ReadOnlySpan<char> talkerId = default;

            // total up satellites in view
            var satellitesInView = (int?)0;
            foreach( var gsv in gsvStrings )
            {
                if( talkerId.IsEmpty || !gsv.RawString.GetComponents().Talker.SequenceEqual( talkerId ) )
                    satellitesInView = satellitesInView + gsv.NumberOfSatellitesInView;

                talkerId = gsv.RawString.GetComponents().Talker;
                // Contains skips satellites that several sentences report.
                foreach( var sat in gsv.SatellitesInView )
                    if( !_satellites.Contains( sat ) )
                        _satellites.Add( sat );
            }

            // set this property for the info
            NumberOfSatellitesInView = satellitesInView;
            // Raises the count to the list size when more distinct satellites were seen. If any
            // reported count was null the sum is null, this comparison is false, and the property
            // stays null.
            if( _satellites.Count > satellitesInView )
                NumberOfSatellitesInView = _satellites.Count;

            var foundGsa = false;

            // populate which satellites in view are used
            foreach( var gsa in gsaStrings )
            {
                foundGsa = true;
                foreach( var id in gsa.SatellitesInUse )
                {
                    var inView = _satellites.FirstOrDefault( s => s.Id == id );
                    // Satellites missing from GSV get a placeholder with -1 for the three numeric
                    // fields and the GSA sentence's talker.
                    if( inView != null )
                    {
                        inView.UsedInFix = true;
                        // Keeps the first Gsid assigned.
                        inView.Gsid ??= gsa.Gsid;
                    }
                    else
                    {
                        // sometimes we don't see all of the satellites in View, do this to add them to the list
                        _satellites.Add( new Satellite( id, -1, -1, -1, gsa.RawString.GetComponents().Talker.ToString() )
                        { UsedInFix = true, Gsid = gsa.Gsid } );
                    }
                }
            }

            // Without any GSA sentence, used flags stay null, meaning unknown rather than false.
            if( !foundGsa )
                return;

            foreach( var sat in _satellites )
                if( !sat.UsedInFix.HasValue )
                    sat.UsedInFix = false;
        }

        public int? NumberOfSatellitesInView { get; }

        public IList<Satellite> Satellites => _satellites;

        /// <summary>
        /// A null used flag counts as not in the fix.
        /// </summary>
        public IList<Satellite> SatellitesInFix => _satellites.Where( s => s.UsedInFix != null && s.UsedInFix.Value )
            .ToList();

        public override string ToString()
        {
            var sb = new StringBuilder();
            // Both counts include placeholder satellites added from GSA.
            sb.Append( "Satellites In View: " + Satellites.Count ).Append( "\r\n" );
            sb.Append( "Satellites In Use: " + SatellitesInFix.Count ).Append( "\r\n" );
            sb.Append( "Channel Indexes:" ).Append( "\r\n" );
            sb.Append( "\r\n" );
            sb.Append( "Satellites:" ).Append( "\r\n" );
            foreach( var sat in Satellites )
                if( sat != null )
                    sb.Append( sat ).Append( "\r\n" );

            return sb.ToString();
        }
    }
}

/*
 * Holds the accuracy figures for one GNSS fix: dilution values from GSA sentences, error estimates
 * from GBS, GST and RRE sentences, and a horizontal error that is either derived or stored. GSA
 * and RRE updates always overwrite their fields. GBS and GST updates fill the latitude and
 * longitude estimates only while neither is set, so whichever of the two arrives first wins.
 * CalculateEstimatedErrors runs afterwards and fills the estimated errors from dilution only when
 * they are not already both known. Json.NET omits null properties when serializing.
 */
using Newtonsoft.Json;
using System;
using DorneBex.Gis.Nmea;

namespace DorneBex.Gis.Positioning
{
    public class GnssPositionAccuracy
    {
        /// <summary>
        /// Backing value for EstimatedHorizontalError, returned only while the latitude and
        /// longitude estimates are not both present.
        /// </summary>
        private double? _estimatedHorizontalError;

        public GnssPositionAccuracy( double? hDop, double? vDop, double? pDop )
        {
            HorizontalDilution = hDop;
            VerticalDilution = vDop;
            PositionalDilution = pDop;
            
        }

        /// <summary>
        /// Leaves every property null; used to build Empty.
        /// </summary>
        internal GnssPositionAccuracy()
        {
        }

        public static readonly GnssPositionAccuracy Empty = new GnssPositionAccuracy();

        [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
        public double? EstimatedHorizontalError
        {
            // The root sum square of the two axis estimates takes precedence over the stored
            // value, so setting this property has no visible effect while both are present. For
            // example, latitude 3 and longitude 4 give 5.
            get
            {
                if( LatitudeErrorEstimation.HasValue && LongitudeErrorEstimation.HasValue )
                    return Math.Sqrt( Math.Pow( LongitudeErrorEstimation.Value, 2 ) +
                                     Math.Pow( LatitudeErrorEstimation.Value, 2 ) );

                return _estimatedHorizontalError;
            }
            set => _estimatedHorizontalError = value;
        }

        [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
        public double? EstimatedVerticalError { get; set; }

        [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
        public double? ExcludedMeasurementErrorEstimate { get; set; }

        [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
        public double? HorizontalDilution { get; set; }

        [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
        public double? LatitudeErrorEstimation { get; set; }

        [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
        public double? LongitudeErrorEstimation { get; set; }

        [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
        public double? PositionalDilution { get; set; }

        [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
        public int? PrnOfFailedSatellite { get; set; }

        [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
        public double? StandardDeviationOfPosition { get; set; }

        [JsonProperty( NullValueHandling = NullValueHandling.Ignore )]
        public double? VerticalDilution { get; set; }

        /// <summary>
        /// The static object.Equals handles nulls and reference identity, then calls the virtual
        /// Equals(object).
        /// </summary>
        public static bool operator ==( GnssPositionAccuracy left, GnssPositionAccuracy right )
        {
            return Equals( left, right );
        }

        public static bool operator !=( GnssPositionAccuracy left, GnssPositionAccuracy right )
        {
            return !Equals( left, right );
        }

        public void CalculateEstimatedErrors( GnssErrorSourceSettings settings, double sigma )
        {
            // Values already supplied, for example by RRE, or derived from GBS or GST, are kept
            // and not recomputed.
            if( EstimatedHorizontalError != null && EstimatedVerticalError != null )
                return;

            // Without both dilutions nothing can be derived, so both estimates are cleared. The
            // horizontal getter still returns the derived value if both axis estimates exist.
            if( HorizontalDilution == null || VerticalDilution == null )
            {
                _estimatedHorizontalError = null;
                EstimatedVerticalError = null;
                return;
            }

            // The error is UERE times sigma times dilution. For example, UERE 5, sigma 2 and HDOP
            // 1.2 give 12.
            EstimatedHorizontalError = settings.UERE * sigma * HorizontalDilution;
            EstimatedVerticalError = settings.UERE * sigma * VerticalDilution;
        }

        public override bool Equals( object obj )
        {
            if( obj == null )
                return false;

            if( ReferenceEquals( this, obj ) )
                return true;

            // An exact type match is required, so an instance of a derived class never equals a
            // base instance.
            if( obj.GetType() != GetType() )
                return false;

            return Equals( (GnssPositionAccuracy)obj );
        }

        /// <summary>
        /// The hash uses only the three dilutions. This stays consistent with Equals, because equal
        /// objects always share those values.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = HorizontalDilution.GetHashCode();
            hashCode = (hashCode * 397) ^ PositionalDilution.GetHashCode();
            hashCode = (hashCode * 397) ^ VerticalDilution.GetHashCode();

            return hashCode;
        }

        /// <summary>
        /// The first GBS or GST data received wins, while EstimatedVerticalError is still
        /// overwritten here.
        /// </summary>
        public void UpdateFromGbs( NmeaStringGbs gbs )
        {
            if( LatitudeErrorEstimation != null || LongitudeErrorEstimation != null )
                return;

            LatitudeErrorEstimation = gbs.LatitudeErrorEstimation;
            LongitudeErrorEstimation = gbs.LongitudeErrorEstimation;
            EstimatedVerticalError = gbs.AltitudeErrorEstimation;
            PrnOfFailedSatellite = gbs.PrnOfFailedSatellite;
            ExcludedMeasurementErrorEstimate = gbs.MeasurementErrorEstimate;
            StandardDeviationOfPosition = gbs.StandardDeviationOfPosition;
        }

        /// <summary>
        /// Overwrites unconditionally, including with null values from the sentence.
        /// </summary>
        public void UpdateFromGsa( NmeaStringGsa gsa )
        {
            PositionalDilution = gsa.Pdop;
            HorizontalDilution = gsa.Hdop;
            VerticalDilution = gsa.Vdop;
        }

        public void UpdateFromGst( NmeaStringGst gst )
        {
            if( LatitudeErrorEstimation != null || LongitudeErrorEstimation != null )
                return;

            LatitudeErrorEstimation = gst.LatitudeErrorStandardDeviation;
            LongitudeErrorEstimation = gst.LongitudeErrorStandardDeviation;
            EstimatedVerticalError = gst.AltitudeErrorStandardDeviation;
        }

        /// <summary>
        /// Overwrites unconditionally, ignoring whatever GBS, GST or a calculation set before.
        /// </summary>
        public void UpdateFromRre( NmeaStringRre rre )
        {
            EstimatedHorizontalError = rre.HorizontalErrorEstimate;
            EstimatedVerticalError = rre.VerticalErrorEstimate;
        }

        /// <summary>
        /// Compares the dilutions and both estimated errors, with each pair needing the same null
        /// state and the same value.
        /// </summary>
        protected bool Equals( GnssPositionAccuracy other )
        {
            return HorizontalDilution.Equals( other.HorizontalDilution ) &&
                   PositionalDilution.Equals( other.PositionalDilution ) &&
                   VerticalDilution.Equals( other.VerticalDilution ) &&
                   Equals( EstimatedVerticalError, other.EstimatedVerticalError ) &&
                   Equals( EstimatedHorizontalError, other.EstimatedHorizontalError );
        }
    }
}

/*
 * Outcome of a position filter. Accepted is one shared non-rejecting instance, and Reject creates
 * a new rejected result with an optional reason.
 */
namespace DorneBex.Gis.Positioning
{
    public class GnssPositionFilterResult
    {
        private static readonly GnssPositionFilterResult AcceptedResult = new GnssPositionFilterResult( false );
        public static readonly GnssPositionFilterResult Accepted = AcceptedResult;

        /// <summary>
        /// Private, so results come only from Accepted or Reject.
        /// </summary>
        private GnssPositionFilterResult( bool reject, string rejectionRationale = null )
        {
            Rejected = reject;
            RejectionRationale = rejectionRationale;
        }

        public bool Rejected { get; }

        public string RejectionRationale { get; }

        public static GnssPositionFilterResult Reject( string rationale = null )
        {
            return new GnssPositionFilterResult( true, rationale );
        }
    }
}

namespace DorneBex.WebApi.Shared.Rtk
{
    /// <summary>
    /// Why the RTK service refused to reserve a caster session; the name is sent in the refusal body.
    /// </summary>
    public enum RTKReservationFailureReason
    {
        ConcurrentSessionExceeded
    }
}

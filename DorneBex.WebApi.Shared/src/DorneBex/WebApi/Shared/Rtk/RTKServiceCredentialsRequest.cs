namespace DorneBex.WebApi.Shared.Rtk
{
    /// <summary>
    /// Asks the RTK service for caster credentials at a location, in its own or the local datum.
    /// </summary>
    public record RTKServiceCredentialsRequest(double Latitude, double Longitude, bool UseLocalDatum = false);
}

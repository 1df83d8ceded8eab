namespace DorneBex.WebApi.Shared.Rtk
{
    /// <summary>
    /// Caster credentials handed out by the RTK service; the service sends the password encrypted.
    /// </summary>
    public record RTKServiceCredentials(string Password);
}

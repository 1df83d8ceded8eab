namespace DorneBex.WebApi.Shared.Rtk
{
    /// <summary>
    /// The level of RTK service available at a location.
    /// </summary>
    public enum RtkServiceLevel
    {
        NoService
    }
}

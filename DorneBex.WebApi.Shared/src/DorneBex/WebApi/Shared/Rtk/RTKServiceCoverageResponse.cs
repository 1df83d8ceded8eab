namespace DorneBex.WebApi.Shared.Rtk
{
    /// <summary>
    /// The RTK service level at a location with the distance to the nearest base station; the datums
    /// are only filled when datum information was asked for.
    /// </summary>
    public record RTKServiceCoverageResponse(
        RtkServiceLevel ServiceLevel,
        double BaseStationDistance,
        DatumSpecification? ServiceDatum,
        DatumSpecification? LocalDatum);
}

/*
 * Base geo-locator whose provider name is always the Name constant.
 */
namespace DorneBex.Gis.Devices;

public abstract class LocationServicesGeolocator : GeoLocatorBase, IGeoLocator
{
    public const string Name = "Location Services";

    public override string ProviderName => Name;
}

/*
 * Event data carrying a geo-locator; the provider name is read from it on each access.
 */
namespace DorneBex.Gis.Devices;

public class ProviderEventArgs : EventArgs
{
    public ProviderEventArgs(IGeoLocator provider)
    {
        Provider = provider;
    }

    public IGeoLocator Provider { get; }
    public string ProviderName => Provider.ProviderName;
}

/*
 * Each request is passed to the enabled services in order, and their answers are combined.
 * Attributes are joined into one list and reduced with Distinct, and for a provider lookup the
 * result with the highest Rank wins. Initialize subscribes to each service's invalidation event
 * and raises it again as this object's own event, and Dispose removes those subscriptions.
 */
using ELBELIA.Alta.Spatial;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// The spatial screen services of the enabled plugins taken together: their attributes joined, and
/// for each attribute the provider of the best-ranked service.
/// </summary>
public sealed class SpatialScreenServices : ISpatialScreenServices
{
    private readonly IPluginRegistryServiceFacade<ISpatialScreenServiceProvider> _services;

    public SpatialScreenServices(IPluginRegistryServiceFacade<ISpatialScreenServiceProvider> services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    public IEnumerable<ISpatialScreenServiceProvider> EnabledServices => _services.EnabledServiceInterfaces;

    public event EventHandler<AsyncEventArgs>? InvalidateSpatialAttributes;

    public async Task<IEnumerable<SpatialAttribute>> GetSpatialAttributes()
    {
        var attributes = new List<SpatialAttribute>();
        foreach (var service in EnabledServices)
        {
            // The services are awaited one after another, not in parallel.
            attributes.AddRange(await service.GetSpatialAttributes());
        }

        // Distinct uses SpatialAttribute's own equality and is deferred, so duplicates are removed
        // only when the caller enumerates the result.
        return attributes.Distinct();
    }

    public async Task<SpatialProviderResult?> GetRankedSpatialProvider(SpatialAttribute spatialAttribute)
    {
        SpatialProviderResult? best = null;
        foreach (var service in EnabledServices)
        {
            var result = await service.GetRankedSpatialProvider(spatialAttribute);
            // Only a strictly higher rank replaces the best, so on a tie the first service in
            // order keeps it. Null means that no service offered a provider.
            if (result is not null && (best is null || result.Rank > best.Rank))
                best = result;
        }

        return best;
    }

    public async Task<ISpatialProvider?> GetSpatialProvider(SpatialAttribute spatialAttribute) =>
        (await GetRankedSpatialProvider(spatialAttribute))?.Provider;

    /// <summary>
    /// Each service is handed the screen, and its attribute changes are passed on as this one's.
    /// </summary>
    public void Initialize(ISpatialScreenViewModel viewModel)
    {
        foreach (var service in EnabledServices)
        {
            // Removing the handler before adding it keeps a second Initialize from subscribing the
            // same handler twice.
            service.InvalidateSpatialAttributes -= WhenServiceInvalidatesAttributes;
            service.InvalidateSpatialAttributes += WhenServiceInvalidatesAttributes;
            service.Initialize(viewModel);
        }
    }

    public void Dispose()
    {
        foreach (var service in EnabledServices)
        {
            service.InvalidateSpatialAttributes -= WhenServiceInvalidatesAttributes;
        }
    }

    private void WhenServiceInvalidatesAttributes(object? sender, AsyncEventArgs e) =>
        e.HandleAsync(async () => await InvalidateSpatialAttributes.InvokeAsync(this)).AsTask().ContinueWith(_ => { });
}

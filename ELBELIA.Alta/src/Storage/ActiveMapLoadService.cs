using Microsoft.Extensions.Hosting;

namespace ELBELIA.Alta.Storage;

/// <summary>
/// Activates the map that was active at the last exit, when it still exists, so the main menu can
/// resume its harvest; otherwise the program starts with no map.
/// </summary>
internal sealed class ActiveMapLoadService : IHostedService
{
    private readonly IMapProjectManager _mapProjectManager;
    private readonly ISettings _settings;

    public ActiveMapLoadService(IMapProjectManager mapProjectManager, ISettings settings)
    {
        _mapProjectManager = mapProjectManager;
        _settings = settings;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var stored = _settings.ActiveMap;
        if (stored is not null && await _mapProjectManager.GetMap(stored.MapProjectIdentifier) is not null)
            await _mapProjectManager.ActivateMap(stored.MapProjectIdentifier, stored.SubMapIdentifier);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

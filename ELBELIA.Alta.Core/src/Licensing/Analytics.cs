/*
 * Writes analytics events to the injected logger as information-level entries instead of sending
 * them elsewhere. The class is registered as a singleton under itself and under both analytics
 * interfaces. Each method produces exactly one log entry.
 */
#nullable enable
using Microsoft.Extensions.Logging;
using DorneBex.Core;
using System.Collections.Generic;

namespace ELBELIA.Alta.Licensing;

/// <summary>
/// Analytics for Mirus application
/// </summary>
[Injectable<IAnalytics>(InjectAs.ForwardSingleton)]
[Injectable<IMirusAnalytics>(InjectAs.ForwardSingleton)]
[Injectable(InjectAs.Singleton)]
public class Analytics : IMirusAnalytics, IAnalytics
{
    private readonly ILogger<Analytics> _logger;
    public Analytics(ILogger<Analytics> logger)
    {
        _logger = logger;
    }
    public void TrackEvent(string name, IDictionary<string, string>? properties = null)
    {
        // A null dictionary is replaced with a placeholder entry, so the log line still has a
        // value to show.
        properties ??= new Dictionary<string, string>() { { "No properties provided", "No properties provided" } };
        // Only the values are joined and the keys are dropped, so {a:"1", b:"2"} logs as "1; 2".
        _logger.LogInformation("Analytics event: {name}, {properties}", name, string.Join("; ", properties.Values));
    }
    public void UpdateActiveUser(string? activeAccountUserAccountId, string? activeAccountEmail)
    {
        _logger.LogInformation("Analytics event: UpdateActiveUser UserAccountId: {activeAccountUserAccountId}, Email: {activeAccountEmail}", activeAccountUserAccountId, activeAccountEmail);
    }
    public void UpdateActiveMap(string mapId, string mapName)
    {
        // The event name comes from nameof, so it follows a rename of this method.
        _logger.LogInformation("Analytic Event {Event}: MapId: {MapId}, MapName: {MapName}", nameof(UpdateActiveMap), mapId, mapName);
    }
}

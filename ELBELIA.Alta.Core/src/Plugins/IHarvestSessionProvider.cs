using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using System.Diagnostics.CodeAnalysis;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Serves as an interface for the harvest session provider service.
/// </summary>
/// <remarks>A 'harvest session' is a representation of a new combine trip to the harvest area.</remarks>
public interface IHarvestSessionProvider
{
    /// <summary>
    /// Data source that supplies the session identifier.
    /// </summary>
    IDataSourceProperty SessionIdDataSource { get; }

    /// <summary>
    /// Gets the current harvest session identifier.
    /// </summary>
    string? GetCurrentSessionId();
}

using DorneBex.Core;

namespace ELBELIA.Alta
{
    /// <summary>
    /// Analytics for the Mirus software.
    /// </summary>
    public interface IMirusAnalytics : IAnalytics
    {
        /// <summary>
        /// Updates the active map.
        /// </summary>
        /// <param name="mapId">The id of the map.</param>
        /// <param name="mapName">The name of the map.</param>
        void UpdateActiveMap(string mapId, string mapName);
    }
}

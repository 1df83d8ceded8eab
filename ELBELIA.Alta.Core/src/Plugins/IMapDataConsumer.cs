/*
 * Receives a map data extractor and a map project context through settable properties.
 */
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Plugins;

public interface IMapDataConsumer
{
    IMapDataExtractor Extractor { get; set; }

    MapProjectContext MapContext { get; set; }
}

/*
 * Pairs a spatial provider with an integer rank.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Spatial;

namespace ELBELIA.Alta.Plugins;

public record SpatialProviderResult(ISpatialProvider Provider, int Rank);

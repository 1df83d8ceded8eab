/*
 * A group of collector positions. It exposes the full list, the current, primary and last
 * positions, the count, and whether the group is flipped.
 */
using ELBELIA.Alta.Map;
using System.Collections.Generic;

namespace ELBELIA.Alta.Navigation;

public interface ICollectorPiece
{
    IReadOnlyList<PlotPosition> Collectors { get; }

    PlotPosition CurrentCollector { get; }

    PlotPosition CurrentPrimaryCollector { get; }

    bool IsFlipped { get; }

    PlotPosition LastCollector { get; }

    int NumberOfCollecters { get; }
}

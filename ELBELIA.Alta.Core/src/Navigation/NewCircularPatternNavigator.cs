using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Exceptions;

namespace ELBELIA.Alta.Navigation;

/// <summary>
/// The circular pattern: passes run up and down (the primary direction is vertical) and the
/// pattern turns across to the side (the secondary direction is horizontal), within the left and
/// right boundaries it is started with. Moving from plot to plot is the serpentine walk.
/// </summary>
public class NewCircularPatternNavigator : SerpentinePatternNavigator, IPatternNavigator
{
    CollectorPiece IPatternNavigator.Start(int collectors, NavigationOrder collectionOrder, PlotPosition start, PlotPosition current, PlotPosition currentPrimaryCollector)
        => Start(collectors, collectionOrder, start, current, currentPrimaryCollector, null, null);

    public new CollectorPiece Start(int collectors, NavigationOrder collectionOrder, PlotPosition start, PlotPosition current, PlotPosition currentPrimaryCollector, int? leftBoundary, int? rightBoundary)
    {
        if (StartingPrimaryDirection is NavigationDirection.Left or NavigationDirection.Right)
        {
            throw new NavigationException(Resource.TheCircularPatternNavigatorDoesNotSupportRightOrLeftAsPrimaryDirections);
        }

        if (StartingSecondaryDirection is NavigationDirection.Up or NavigationDirection.Down)
        {
            throw new NavigationException(Resource.TheCircularPatternNavigatorDoesNotSupportUpOrDownAsSecondaryDirections);
        }

        return base.Start(collectors, collectionOrder, start, current, currentPrimaryCollector, leftBoundary, rightBoundary);
    }
}

using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.Navigation;

/// <summary>
/// Builds collector pieces by walking a map in a pattern between left and right boundaries.
/// </summary>
public interface IPatternNavigator
{
    /// <summary>
    /// Starts the pattern processor by building the pattern in the direction required.
    /// </summary>
    /// <param name="collectors">Number of pieces to be traversing.</param>
    /// <param name="collectionOrder">OUT order the pieces.</param>
    /// <param name="start">The starting position.</param>
    /// <param name="current">The current position.</param>
    /// <param name="currentPrimaryCollector">The current primary piece position.</param>
    /// <param name="rightBoundary">The right boundary.</param>
    /// <param name="leftBoundary">The left boundary.</param>
    CollectorPiece Start(int collectors, NavigationOrder collectionOrder, PlotPosition start, PlotPosition current, PlotPosition currentPrimaryCollector, int? leftBoundary, int? rightBoundary);

    /// <summary>
    /// Harvest order lists pieces as 1,2,3,4 and note-taking order as 4,3,2,1.
    /// </summary>
    NavigationOrder CollectionOrder { get; set; }

    int CollectorCount { get; set; }

    NavigationDirection CurrentPrimaryDirection { get; }

    NavigationDirection CurrentSecondaryDirection { get; }

    /// <summary>
    /// Size of the map the pattern walks over.
    /// </summary>
    MapSize MapSize { get; set; }

    NavigationDirection StartingPrimaryDirection { get; set; }

    NavigationDirection StartingSecondaryDirection { get; set; }

    PlotPosition StartPosition { get; set; }

    /// <summary>
    /// Gets or sets the left boundary for the observer piece.  The default is 1.
    /// </summary>
    /// <remarks>In the circular pattern this boundary is ignored.</remarks>
    int LeftBoundary { get; set; }

    /// <summary>
    /// Gets or sets the right boundary for the observer piece.  The default is always zero.
    /// </summary>
    /// <remarks>If zero is a legal position on a map, this value must be overriden to be a negative value.</remarks>
    int RightBoundary { get; set; }

    /// <summary>
    /// Return the piece one step forward or back along the pattern from the given piece.
    /// </summary>
    CollectorPiece MoveNextPosition(CollectorPiece piece);

    CollectorPiece MovePreviousPosition(CollectorPiece piece);

    /// <summary>
    /// Without a seek direction, the pattern's default search direction is used.
    /// </summary>
    CollectorPiece MoveToPosition(PlotPosition position);

    CollectorPiece MoveToPosition(PlotPosition position, NavigationSequenceDirection seekDirection);

    /// <summary>
    /// Starts a path to be followed by a collector at the given start position.
    /// </summary>
    /// <param name="collectors">The total number of collectors in this path</param>
    /// <param name="collectionOrder">The desired collection order for moving forward through the collectors in the collector piece.</param>
    /// <param name="start">The starting position of the collectors.  This will be the primary collector position.</param>
    /// <param name="current">The current position of the primary collector</param>
    /// <param name="currentPrimaryCollector">The current primary collector position.</param>
    /// <returns>The piece containing the collectors based on the desired pattern</returns>
    /// <remarks>This method using the default right vs bottom for where to place secondary collectors.</remarks>
    CollectorPiece Start(int collectors, NavigationOrder collectionOrder, PlotPosition start, PlotPosition current, PlotPosition currentPrimaryCollector);
}

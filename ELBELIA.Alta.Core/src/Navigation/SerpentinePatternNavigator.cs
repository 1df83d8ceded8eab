namespace ELBELIA.Alta.Navigation;

#region Using Directives

using System;
using System.Collections.Generic;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Properties;

#endregion

/// <summary>
/// Class for navigation that is based on the serpentine pattern.
/// </summary>
public class SerpentinePatternNavigator : IPatternNavigator
{
    #region Delegates

    private delegate CollectorPiece MoveDelegate(CollectorPiece currentPiece);

    #endregion

    #region Properties
    public MapSize MapSize { get; set; }
    
    public NavigationDirection CurrentPrimaryDirection { get; set; }
    public NavigationDirection CurrentSecondaryDirection { get; set; }
    
    public NavigationDirection StartingPrimaryDirection { get; set; }
    public NavigationDirection StartingSecondaryDirection { get; set; }
    
    public NavigationOrder CollectionOrder { get; set; }
    
    public PlotPosition StartPosition { get; set; }

    public int RightBoundary { get; set; }

    public int LeftBoundary { get; set; }

    public int CollectorCount { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Method for moving the next position in the serpentine pattern.
    /// </summary>
    /// <param name="currentPiece">The current map piece.</param>
    /// <returns>The next map piece, flipped, if successful; otherwise null.</returns>
    public CollectorPiece MoveNextPosition(CollectorPiece currentPiece)
    {
        var currentPieceCopy = currentPiece; // work with a copy
        // check if the end of the current direction has been hit
        if (currentPieceCopy.MoveNext())
        {
            return currentPieceCopy; // the current didn't change just the current position along the serpentine
        }

        // The end of the pass was reached, so the collectors are reset before the piece is shifted
        // by one plot in the primary direction. If that shift would leave the map, the move falls
        // back to turning in the secondary direction.
        currentPieceCopy.Reset(); // reset the current positions of all collectors
        // A null result means the primary step would go past the map edge, not that navigation has
        // failed.
        CollectorPiece result = MovePrimaryDirection(currentPieceCopy);
        if (result == null)
        {
            // the primary can't be traveled
            result = MoveSecondaryDirection(currentPieceCopy);
        }

        // The result is null only when neither a primary step nor a turn fits on the map, which is
        // the end of the pattern.
        return result;
    }

    /// <summary>
    /// Method for moving the previous position in the serpentine pattern.
    /// </summary>
    /// <param name="currentPiece">The current map piece.</param>
    /// <returns>The previous map piece, if successful; otherwise null.</returns>
    public CollectorPiece MovePreviousPosition(CollectorPiece currentPiece)
    {
        var currentPieceCopy = currentPiece; // work with a copy

        // check if the end of the current direction has been hit
        if (currentPieceCopy.MovePrevious())
        {
            return currentPieceCopy; // the current didn't change just the current position along the serpentine
        }

        currentPieceCopy.Reset(); // reset the current positions of all collectors
        CollectorPiece result;

        // need to get the right starting result, but traveling the opposite direction
        CollectorPiece backtrackStartPiece = new(currentPieceCopy);
        // The copy is flipped, not the current piece, so that currentPieceCopy keeps its
        // orientation while the reversed search starts from the other end of the collector group.
        backtrackStartPiece.FlipCollectors(); // flip the start piece

        // Both directions are inverted so the ordinary forward move methods can be reused to step
        // backwards. They are inverted again below, so the caller sees the same directions
        // afterwards, unless a turn happened.
        CurrentPrimaryDirection = FlipDirection(CurrentPrimaryDirection);
        CurrentSecondaryDirection = FlipDirection(CurrentSecondaryDirection);

        result = MovePrimaryDirection(backtrackStartPiece);
        if (result == null)
        {
            // the primary can't be traveled
            result = MoveSecondaryDirection(backtrackStartPiece);
        }

        if (result != null)
        {
            // The backwards piece was built as if moving forwards, so its collector order is
            // reversed to match the direction the caller is walking.
            result.ReversePieceDirection();
        }

        // This undoes the inversion above. A successful secondary move has already flipped the
        // primary direction once inside MoveSecondaryDirection, so after this second inversion the
        // turn is kept: the new pass runs opposite to the pass that just ended.
        CurrentPrimaryDirection = FlipDirection(CurrentPrimaryDirection);
        CurrentSecondaryDirection = FlipDirection(CurrentSecondaryDirection);
        return result;
    }

    public CollectorPiece MoveToPosition(PlotPosition position)
    {
        return MoveToPosition(position, NavigationSequenceDirection.Forward); // default to forward checking as this is used in the context of a typical traverse
    }

    public CollectorPiece MoveToPosition(PlotPosition position, NavigationSequenceDirection seekDirection)
    {
        // The search always restarts from the start piece, so CurrentPrimaryDirection and
        // CurrentSecondaryDirection are overwritten. Any position reached by earlier calls is
        // discarded.
        CurrentPrimaryDirection = StartingPrimaryDirection;
        var startPiece = GetStartPiece(CollectionOrder, CollectorCount, StartPosition);

        if (startPiece.CurrentCollector != position)
        {
            var moveFunc = seekDirection == NavigationSequenceDirection.Forward ? MoveNextPosition : new MoveDelegate(MovePreviousPosition);
            // Each move returns null at the end of the pattern, which ends this loop when the
            // position is never reached.
            while (startPiece != null && startPiece.CurrentCollector != position)
            {
                startPiece = moveFunc(startPiece);
            }

            // the position was not found in the user specfied order it must be checked in the reverse
            if (startPiece == null)
            {
                // The forward walk consumed the pattern, so a fresh start piece is needed. This
                // also resets the directions before walking the other way.
                startPiece = GetStartPiece(CollectionOrder, CollectorCount, StartPosition);
                moveFunc = seekDirection == NavigationSequenceDirection.Forward ? MovePreviousPosition : new MoveDelegate(MoveNextPosition);
                while (startPiece != null && startPiece.CurrentCollector != position)
                {
                    startPiece = moveFunc(startPiece);
                }
            }
        }

        // The result is null when the position is reached in neither order.
        return startPiece;
    }

    public CollectorPiece Start(int collectors, NavigationOrder collectionOrder, PlotPosition start, PlotPosition current, PlotPosition currentPrimaryCollector)
    {
        return Start(collectors, collectionOrder, start, current, currentPrimaryCollector, null, null);
    }

    public CollectorPiece Start(int collectors, NavigationOrder collectionOrder, PlotPosition start, PlotPosition current, PlotPosition currentPrimaryCollector, int? leftBoundary, int? rightBoundary)
    {
        CollectionOrder = collectionOrder;
        StartPosition = start;
        CollectorCount = collectors;
        // A null boundary leaves the value from an earlier call unchanged.
        if (rightBoundary != null)
        {
            RightBoundary = (int)rightBoundary;
        }

        if (leftBoundary != null)
        {
            LeftBoundary = (int)leftBoundary;
        }

        // If current cannot be found in either order, the navigator begins at the start piece
        // instead of returning null.

        return MoveToPosition(current) ?? GetStartPiece(collectionOrder, collectors, start);
    }

    #endregion

    #region Private Methods

    private NavigationDirection FlipDirection(NavigationDirection current)
    {
        NavigationDirection result;
        switch (current)
        {
            case NavigationDirection.Up:
                result = NavigationDirection.Down;
                break;
            case NavigationDirection.Down:
                result = NavigationDirection.Up;
                break;
            case NavigationDirection.Left:
                result = NavigationDirection.Right;
                break;
            case NavigationDirection.Right:
                result = NavigationDirection.Left;
                break;
            default:
                // Only the four compass values can be flipped. Any other value throws.
                throw new ArgumentOutOfRangeException(nameof(current));
        }

        return result;
    }
    
    private CollectorPiece GetStartPiece(NavigationOrder collectionOrder, int collectors, PlotPosition start)
    {
        CurrentPrimaryDirection = StartingPrimaryDirection;
        CurrentSecondaryDirection = StartingSecondaryDirection;
        // Every collector begins on the start plot. The create call below with increment 0 spreads
        // them across the neighbouring plots.
        List<PlotPosition> collectorPositions = new(collectors) {start}; // init the list with right number of collectors
        for (int i = 1; i < collectors; i++)
        {
            collectorPositions.Add(start);
        }

        bool isFlipped = false;
        // This decides whether collectors are laid out towards lower rows or ranges (flipped) or
        // towards higher ones. The decision depends on the order type: note taking looks at the
        // starting secondary direction, while harvest looks at the primary direction.
        if (StartingSecondaryDirection.Equals(NavigationDirection.Left) && collectionOrder.Equals(NavigationOrder.NoteTaking) ||
            CurrentPrimaryDirection.Equals(NavigationDirection.Down) && collectionOrder.Equals(NavigationOrder.Harvest) ||
            CurrentPrimaryDirection.Equals(NavigationDirection.Right) && collectionOrder.Equals(NavigationOrder.Harvest) ||
            StartingSecondaryDirection.Equals(NavigationDirection.Down) && collectionOrder.Equals(NavigationOrder.NoteTaking) 
           )
        {
            isFlipped = true;
        }

        var startPiece = new CollectorPiece(collectorPositions, isFlipped);
        CollectorPiece result;
        switch (StartingPrimaryDirection)
        {
            case NavigationDirection.Up:
                // An increment of 0 keeps the first collector on the start plot and only fans out
                // the others.
                result = CreateNavigationPiecePrimaryDirectionUp(startPiece, 0);
                break;
            case NavigationDirection.Down:
                result = CreateNavigationPiecePrimaryDirectionDown(startPiece, 0);
                break;
            case NavigationDirection.Right:
                result = CreateNavigationPiecePrimaryDirectionRight(startPiece, 0);
                break;
            case NavigationDirection.Left:
                result = CreateNavigationPiecePrimaryDirectionLeft(startPiece, 0);
                break;
            default:
                throw new NavigationException(Resource.UnknownNavigationDirectionError);
        }

        return result;
    }

    private CollectorPiece MovePrimaryDirection(CollectorPiece currentPiece)
    {
        CollectorPiece result = CurrentPrimaryDirection switch
        {
            NavigationDirection.Up => CreateNavigationPiecePrimaryDirectionUp(currentPiece, 1),
            NavigationDirection.Down => CreateNavigationPiecePrimaryDirectionDown(currentPiece, 1),
            NavigationDirection.Right => CreateNavigationPiecePrimaryDirectionRight(currentPiece, 1),
            NavigationDirection.Left => CreateNavigationPiecePrimaryDirectionLeft(currentPiece, 1),
            _ => throw new NavigationException(Resource.UnknownNavigationDirectionError),
        };

        if (result != null)
        {
            // Marks a plain step along the current pass, as opposed to a turn.
            result.CurrentCollectorSound = NavigationSound.Forward;
        }

        return result;
    }

    private CollectorPiece CreateNavigationPiecePrimaryDirectionUp(CollectorPiece currentPiece, int plotIncrement)
    {
        // Returns null when the step would pass the last range, which signals the caller to turn
        // instead.
        if (currentPiece.CurrentCollector.Range + plotIncrement > MapSize.RangesDeep)
        {
            return null;
        }

        List<PlotPosition> collectorPositionsRight = new(currentPiece.NumberOfCollecters);
        PlotPosition firstCollectorRight = new(currentPiece.CurrentCollector.Range + plotIncrement, currentPiece.CurrentCollector.Row);
        collectorPositionsRight.Add(firstCollectorRight);
        for (int i = 1; i < currentPiece.NumberOfCollecters; i++)
        {
            var displacement = currentPiece.IsFlipped ? firstCollectorRight.Row - i : firstCollectorRight.Row + i;
            // Collectors that would fall off the map are dropped, so the piece can hold fewer
            // collectors than NumberOfCollecters. For example, with RowsWide 10, first row 9,
            // three collectors and no flip, the rows are 9 and 10, and 11 is skipped.
            if (currentPiece.IsFlipped && displacement < 1 || !currentPiece.IsFlipped && displacement > MapSize.RowsWide)
            {
                continue; // skip to the next seed, the current is off the map on the right or the left
            }

            PlotPosition nextCollectorRight = new(firstCollectorRight.Range, displacement);
            collectorPositionsRight.Add(nextCollectorRight);
        }

        return new CollectorPiece(collectorPositionsRight, currentPiece.IsFlipped);
    }

    private CollectorPiece CreateNavigationPiecePrimaryDirectionDown(CollectorPiece currentPiece, int plotIncrement)
    {
        // Ranges start at 1, so a step below range 1 returns null.
        if (currentPiece.CurrentCollector.Range - plotIncrement < 1)
        {
            return null;
        }

        List<PlotPosition> collectorPositionsRight = new(currentPiece.NumberOfCollecters);
        PlotPosition firstCollectorRight = new(currentPiece.CurrentCollector.Range - plotIncrement, currentPiece.CurrentCollector.Row);
        collectorPositionsRight.Add(firstCollectorRight);
        for (int i = 1; i < currentPiece.NumberOfCollecters; i++)
        {
            var displacement = currentPiece.IsFlipped ? firstCollectorRight.Row - i : firstCollectorRight.Row + i;
            if (currentPiece.IsFlipped && displacement < 1 || !currentPiece.IsFlipped && displacement > MapSize.RowsWide)
            {
                continue; // skip to the next seed, the current is off the map on the right or the left
            }

            PlotPosition nextCollectorRight = new(firstCollectorRight.Range, displacement);
            collectorPositionsRight.Add(nextCollectorRight);
        }

        // Unlike the other primary moves, moving down also forces the flipped layout for note
        // taking when the secondary direction is left.
        bool isFlipped = CollectionOrder.Equals(NavigationOrder.NoteTaking) && CurrentSecondaryDirection.Equals(NavigationDirection.Left) || currentPiece.IsFlipped;
        return new CollectorPiece(collectorPositionsRight, isFlipped);
    }

    private CollectorPiece CreateNavigationPiecePrimaryDirectionLeft(CollectorPiece currentPiece, int plotIncrement)
    {
        // Rows start at 1, so a step left of row 1 returns null.
        if (currentPiece.CurrentCollector.Row - plotIncrement < 1)
        {
            return null;
        }

        List<PlotPosition> collectorPositionsRight = new(currentPiece.NumberOfCollecters);
        PlotPosition firstCollectorRight = new(currentPiece.CurrentCollector.Range, currentPiece.CurrentCollector.Row - plotIncrement);
        collectorPositionsRight.Add(firstCollectorRight);
        for (int i = 1; i < currentPiece.NumberOfCollecters; i++)
        {
            var displacement = currentPiece.IsFlipped ? firstCollectorRight.Range - i : firstCollectorRight.Range + i;
            if (currentPiece.IsFlipped && displacement < 1 || !currentPiece.IsFlipped && displacement > MapSize.RangesDeep)
            {
                continue; // skip to the next seed, the current is off the map on the right or the left
            }

            PlotPosition nextCollectorRight = new(displacement, firstCollectorRight.Row);
            collectorPositionsRight.Add(nextCollectorRight);
        }

        return new CollectorPiece(collectorPositionsRight, currentPiece.IsFlipped);
    }

    private CollectorPiece CreateNavigationPiecePrimaryDirectionRight(CollectorPiece currentPiece, int plotIncrement)
    {
        // Returns null past the last row, so the caller turns instead.
        if (currentPiece.CurrentCollector.Row + plotIncrement > MapSize.RowsWide)
        {
            return null;
        }

        List<PlotPosition> collectorPositionsRight = new(currentPiece.NumberOfCollecters);
        PlotPosition firstCollectorRight = new(currentPiece.CurrentCollector.Range, currentPiece.CurrentCollector.Row + plotIncrement);
        collectorPositionsRight.Add(firstCollectorRight);
        for (int i = 1; i < currentPiece.NumberOfCollecters; i++)
        {
            var displacement = currentPiece.IsFlipped ? firstCollectorRight.Range - i : firstCollectorRight.Range + i;
            if (currentPiece.IsFlipped && displacement < 1 || !currentPiece.IsFlipped && displacement > MapSize.RangesDeep)
            {
                continue; // skip to the next seed, the current is off the map on the right or the left
            }

            PlotPosition nextCollectorRight = new(displacement, firstCollectorRight.Row);
            collectorPositionsRight.Add(nextCollectorRight);
        }

        return new CollectorPiece(collectorPositionsRight, currentPiece.IsFlipped);
    }

    /// <summary>
    /// Method for moving to the next collector position in the serpentine pattern in the secondary direction.
    /// </summary>
    /// <param name="currentPiece">The current map piece.</param>
    /// <returns>The next map piece, flipped, if successful; otherwise null.</returns>
    private CollectorPiece MoveSecondaryDirection(CollectorPiece currentPiece)
    {
        CollectorPiece result = CurrentSecondaryDirection switch
        {
            NavigationDirection.Up => CreateNavigationPieceSecondaryDirectionUp(currentPiece),
            NavigationDirection.Down => CreateNavigationPieceSecondaryDirectionDown(currentPiece),
            NavigationDirection.Right => CreateNavigationPieceSecondaryDirectionRight(currentPiece),
            NavigationDirection.Left => CreateNavigationPieceSecondaryDirectionLeft(currentPiece),
            _ => throw new NavigationException(Resource.UnknownNavigationDirectionError),
        };

        // A turn reverses the primary direction, so the next pass runs back along the map, which
        // gives the serpentine shape.
        if (result != null)
        {
            result.CurrentCollectorSound = NavigationSound.ChangeDirection;
            CurrentPrimaryDirection = FlipDirection(CurrentPrimaryDirection);
        }

        return result;
    }

    private CollectorPiece CreateNavigationPieceSecondaryDirectionLeft(CollectorPiece currentPiece)
    {
        int remainingSerpentine = RemainingSerpentine(currentPiece);
        if (remainingSerpentine < 1)
        {
            return null; // no more serpentine left to hoe
        }
        // Near the map edge fewer collectors fit than are available. For example, with
        // CollectorCount 4 and 2 rows remaining, only 2 collectors are placed.
        int collectorsToMove = Math.Min(CollectorCount, remainingSerpentine);
        List<PlotPosition> collectorPositionsRight = new(collectorsToMove);
        short spacingMultiplier = -1;
        int secondaryDirectionFirstCollectorPosition;
        // Harvest with more than one row left places the group a full block of collectorsToMove
        // rows over when flipped, then flips the collectors so they sweep the new pass from the
        // far end. With exactly one row left it falls back to the simple one-row shift.
        if (CollectionOrder.Equals(NavigationOrder.Harvest) && remainingSerpentine > 1)
        {
            // all collectors are beyond what was switched in the primary but we aren't done we need to when the postion
            // beyond the last collector before flipping the collectors, collecting the stuff beyond their current position
            // and positioning them for the rest of the serpentine if the case is we have room left
            secondaryDirectionFirstCollectorPosition = currentPiece.IsFlipped ? currentPiece.LastCollector.Row - collectorsToMove : currentPiece.CurrentCollector.Row - 1; // left
            // The flip happens after the first position is computed from the old orientation, and
            // before spacingMultiplier is chosen from the new one. Swapping these two steps
            // changes the layout.
            currentPiece.FlipCollectors(); // done with the current end  previewing for next
        }
        else
        {
            secondaryDirectionFirstCollectorPosition = currentPiece.IsFlipped ? currentPiece.LastCollector.Row - 1 : currentPiece.CurrentCollector.Row - 1; // left
        }

        if (currentPiece.IsFlipped)
        {
            spacingMultiplier = 1;
        }

        PlotPosition firstSecondaryDirectionPosition = new(currentPiece.CurrentCollector.Range, secondaryDirectionFirstCollectorPosition);
        collectorPositionsRight.Add(firstSecondaryDirectionPosition);
        // The remaining collectors are spaced one plot apart, with the sign set by
        // spacingMultiplier so they follow the flipped or unflipped layout.
        for (int i = 1; i < collectorsToMove; i++)
        {
            PlotPosition nextCollectorRight = new(firstSecondaryDirectionPosition.Range, secondaryDirectionFirstCollectorPosition - (i * spacingMultiplier));
            collectorPositionsRight.Add(nextCollectorRight);
        }
        return new CollectorPiece(collectorPositionsRight, currentPiece.IsFlipped);
    }

    private CollectorPiece CreateNavigationPieceSecondaryDirectionRight(CollectorPiece currentPiece)
    {
        int remainingSerpentine = RemainingSerpentine(currentPiece);
        if (remainingSerpentine < 1)
        {
            return null; // no more serpentine left to hoe
        }
        int collectorsToMove = Math.Min(CollectorCount, remainingSerpentine);
        List<PlotPosition> collectorPositionsRight = new(collectorsToMove);
        int spacingMultiplier = 1;
        int secondaryDirectionFirstCollectorPosition;
        if (CollectionOrder.Equals(NavigationOrder.Harvest))
        {
            // all collectors are beyond what was switched in the primary but we aren't done we need to when the position
            // beyond the last collector before flipping the collectors, collecting the stuff beyond their current positionO
            // and positioning them for the rest of the serpentine if the case is we have room left
            secondaryDirectionFirstCollectorPosition = currentPiece.IsFlipped ? currentPiece.CurrentCollector.Row + 1 : currentPiece.LastCollector.Row + collectorsToMove; // right
            currentPiece.FlipCollectors(); // done with the current end  previewing for next
        }
        else
        {
            secondaryDirectionFirstCollectorPosition = currentPiece.IsFlipped ? currentPiece.CurrentCollector.Row + 1 : currentPiece.LastCollector.Row + 1; // right
        }

        if (currentPiece.IsFlipped)
        {
            spacingMultiplier = -1;
        }

        PlotPosition firstSecondaryDirectionPosition = new(currentPiece.CurrentCollector.Range, secondaryDirectionFirstCollectorPosition);
        collectorPositionsRight.Add(firstSecondaryDirectionPosition);
        for (int i = 1; i < collectorsToMove; i++)
        {
            PlotPosition nextCollectorRight = new(firstSecondaryDirectionPosition.Range, secondaryDirectionFirstCollectorPosition + (i * spacingMultiplier));
            collectorPositionsRight.Add(nextCollectorRight);
        }

        return new CollectorPiece(collectorPositionsRight, currentPiece.IsFlipped);
    }

    private CollectorPiece CreateNavigationPieceSecondaryDirectionUp(CollectorPiece currentPiece)
    {
        int remainingSerpentine = RemainingSerpentine(currentPiece);
        if (remainingSerpentine < 1)
        {
            return null; // no more serpentine left to hoe
        }
        int collectorsToMove = Math.Min(CollectorCount, remainingSerpentine);
        List<PlotPosition> collectorPositionsRight = new(collectorsToMove);
        short spacingMultiplier = 1;
        int secondaryDirectionFirstCollectorPosition;
        if (CollectionOrder.Equals(NavigationOrder.Harvest))
        {
            // all collectors are beyond what was switched in the primary but we aren't done we need to when the postion
            // beyond the last collector before flipping the collectors, collecting the stuff beyond their current postion
            // and positioning them for the rest of the serpentine if the case is we have room left
            secondaryDirectionFirstCollectorPosition = currentPiece.IsFlipped ? currentPiece.CurrentCollector.Range + 1 : currentPiece.LastCollector.Range + collectorsToMove; // up
            currentPiece.FlipCollectors(); // done with the current end  previewing for next
        }
        else
        {
            secondaryDirectionFirstCollectorPosition = currentPiece.IsFlipped ? currentPiece.CurrentCollector.Range + 1 : currentPiece.LastCollector.Range + 1; // up
        }

        if (currentPiece.IsFlipped)
        {
            spacingMultiplier = -1;
        }

        PlotPosition firstSecondaryDirectionPosition = new(secondaryDirectionFirstCollectorPosition, currentPiece.CurrentCollector.Row);
        collectorPositionsRight.Add(firstSecondaryDirectionPosition);
        for (int i = 1; i < collectorsToMove; i++)
        {
            PlotPosition nextCollectorRight = new(secondaryDirectionFirstCollectorPosition + (i * spacingMultiplier), firstSecondaryDirectionPosition.Row);
            collectorPositionsRight.Add(nextCollectorRight);
        }

        return new CollectorPiece(collectorPositionsRight, currentPiece.IsFlipped);
    }

    private CollectorPiece CreateNavigationPieceSecondaryDirectionDown(CollectorPiece currentPiece)
    {
        int remainingSerpentine = RemainingSerpentine(currentPiece);
        if (remainingSerpentine < 1)
        {
            return null; // no more serpentine left to hoe
        }
        int collectorsToMove = Math.Min(CollectorCount, remainingSerpentine);
        List<PlotPosition> collectorPositionsRight = new(collectorsToMove);
        short spacingMultiplier = -1;
        int secondaryDirectionFirstCollectorPosition;
        if (CollectionOrder.Equals(NavigationOrder.Harvest))
        {
            // all collectors are beyond what was switched in the primary but we aren't done we need to when the position
            // beyond the last collector before flipping the collectors, collecting the stuff beyond their current positionO
            // and positioning them for the rest of the serpentine if the case is we have room left
            secondaryDirectionFirstCollectorPosition = currentPiece.IsFlipped ? currentPiece.LastCollector.Range - collectorsToMove : currentPiece.CurrentCollector.Range - 1; // down
            currentPiece.FlipCollectors(); // done with the current end  previewing for next
        }
        else
        {
            secondaryDirectionFirstCollectorPosition = currentPiece.LastCollector.Range - 1; // down
        }

        if (currentPiece.IsFlipped)
        {
            spacingMultiplier = 1;
        }

        PlotPosition firstSecondaryDirectionPosition = new(secondaryDirectionFirstCollectorPosition, currentPiece.CurrentCollector.Row);
        collectorPositionsRight.Add(firstSecondaryDirectionPosition);
        for (int i = 1; i < collectorsToMove; i++)
        {
            PlotPosition nextCollectorRight = new(secondaryDirectionFirstCollectorPosition - (i * spacingMultiplier), firstSecondaryDirectionPosition.Row);
            collectorPositionsRight.Add(nextCollectorRight);
        }

        return new CollectorPiece(collectorPositionsRight, currentPiece.IsFlipped);
    }

    /// <summary>
    /// Method for determining the number of spaces left to on the map in the serpentine direction.
    /// </summary>
    /// <param name="currentPiece">The current collector piece.</param>
    /// <returns>The number of spaces left at most.</returns>
    private int RemainingSerpentine(CollectorPiece currentPiece)
    {
        // Note: due to the possible need to scan backwards this is a two set comparison
        int result = 0;
        // The secondary axis is the one across the primary axis. With no flip, the distance is
        // measured from the collector nearest the edge being approached. For example, with a
        // primary direction of up, secondary right, RowsWide 10 and LastCollector on row 7, the
        // result is 3. A result of 0 means no turn is possible.
        switch (CurrentPrimaryDirection)
        {
            case NavigationDirection.Up:
            case NavigationDirection.Down:
                switch (CurrentSecondaryDirection)
                {
                    case NavigationDirection.Right:
                        result = currentPiece.IsFlipped ? MapSize.RowsWide - currentPiece.CurrentCollector.Row : MapSize.RowsWide - currentPiece.LastCollector.Row;
                        break;
                    default:
                        result = currentPiece.IsFlipped ? currentPiece.LastCollector.Row - 1 : currentPiece.CurrentCollector.Row - 1;
                        break;
                }

                break;
            case NavigationDirection.Left:
            case NavigationDirection.Right:
                switch (CurrentSecondaryDirection)
                {
                    case NavigationDirection.Up:
                        result = currentPiece.IsFlipped ? MapSize.RangesDeep - currentPiece.CurrentCollector.Range : MapSize.RangesDeep - currentPiece.LastCollector.Range;
                        break;
                    default:
                        result = currentPiece.IsFlipped ? currentPiece.LastCollector.Range - 1 : currentPiece.CurrentCollector.Range - 1;
                        break;
                }

                // Any primary direction other than the four compass values leaves the result at 0,
                // so no turn is made.
                break;
        }

        return result;
    }

    #endregion
}

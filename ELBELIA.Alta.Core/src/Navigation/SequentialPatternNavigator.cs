/*
 * Walks a grid of plots addressed by Range (1..MapSize.RangesDeep) and Row (1..MapSize.RowsWide)
 * with a band of collectors side by side, returning CollectorPiece objects that hold one plot per
 * collector. A forward step first advances within the current piece, then moves the band one plot
 * along the primary direction. When that would leave the map, the band shifts across in the
 * secondary direction and restarts at the edge where the primary pass begins; null ends the walk.
 * Backward steps reuse the forward builders by temporarily inverting both current directions.
 * MapSize and the starting directions must be set before Start, which replays the walk from
 * StartPosition to the requested plot.
 */
using System;
using System.Collections.Generic;
using ELBELIA.Alta.Map;
using static ELBELIA.Alta.Navigation.NavigationDirection;
using static ELBELIA.Alta.Navigation.NavigationSequenceDirection;

namespace ELBELIA.Alta.Navigation;

/// <summary>
/// The builders read the current directions, CollectionOrder, CollectorCount and MapSize from the
/// instance instead of taking them as arguments, so two walks interleaved on one instance share
/// these values.
/// </summary>
public class SequentialPatternNavigator : IPatternNavigator
{
    public MapSize MapSize { get; set; }

    public NavigationDirection CurrentPrimaryDirection { get; set; }

    public NavigationDirection CurrentSecondaryDirection { get; set; }

    public NavigationDirection StartingPrimaryDirection { get; set; }

    public NavigationDirection StartingSecondaryDirection { get; set; }

    public NavigationOrder CollectionOrder { get; set; }

    public PlotPosition StartPosition { get; set; }

    public int RightBoundary { get; set; }

    public int LeftBoundary { get; set; }

    /// <summary>
    /// Upper limit on positions in a band that the secondary builders create; they take fewer when
    /// RemainingSerpentine is smaller.
    /// </summary>
    public int CollectorCount { get; set; }

    private delegate CollectorPiece MoveDelegate(CollectorPiece currentPiece);

    /// <summary>
    /// Returns the next piece, or null when neither the primary nor the secondary direction has
    /// room left.
    /// </summary>
    public CollectorPiece MoveNextPosition(CollectorPiece currentPiece)
    {
        // When MoveNext returns true, the same piece is returned, so several calls can stay within
        // one band before it moves.
        if (currentPiece.MoveNext())
        {
            return currentPiece;
        }

        // Reset runs before the neighbour is built, so the builders read CurrentCollector and
        // LastCollector of the reset piece.
        currentPiece.Reset();

        CollectorPiece nextPiece = MovePrimaryNavigationDirection(currentPiece);
        if (nextPiece != null)
        {
            return nextPiece;
        }

        nextPiece = MoveSecondaryNavigationDirection(currentPiece);

        return nextPiece;
    }

    /// <summary>
    /// Has no backward builders of its own: it inverts both current directions, runs the forward
    /// builders and marks the result reversed.
    /// </summary>
    public CollectorPiece MovePreviousPosition(CollectorPiece currentPiece)
    {
        if (currentPiece.MovePrevious())
        {
            return currentPiece;
        }

        currentPiece.Reset();

        // FlipCollectors is applied to a new piece built from currentPiece, and only that new
        // piece goes to the builders.
        CollectorPiece previousPiece = new(currentPiece);
        previousPiece.FlipCollectors();

        // Up and Down swap, and Left and Right swap; for example, primary Right with secondary Up
        // becomes Left with Down for this step only.
        CurrentPrimaryDirection = FlipNavigationDirection(CurrentPrimaryDirection);
        CurrentSecondaryDirection = FlipNavigationDirection(CurrentSecondaryDirection);

        // Same order as the forward step: the secondary direction is tried only when the primary
        // step returns null.
        CollectorPiece nextPiece = MovePrimaryNavigationDirection(previousPiece) ?? MoveSecondaryNavigationDirection(previousPiece);
        nextPiece?.ReversePieceDirection();

        // Flipping a second time restores the directions read before the step, because
        // FlipNavigationDirection is its own inverse; later steps depend on those values.
        CurrentPrimaryDirection = FlipNavigationDirection(CurrentPrimaryDirection);
        CurrentSecondaryDirection = FlipNavigationDirection(CurrentSecondaryDirection);

        return nextPiece;
    }

    /// <summary>
    /// The empty property pattern only rules out null; any value other than the four directions
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private NavigationDirection FlipNavigationDirection(NavigationDirection current)
    {
        return current switch
        {
            {
            } when current.Equals(Up) => Down,
            {
            } when current.Equals(Down) => Up,
            {
            } when current.Equals(Left) => Right,
            {
            } when current.Equals(Right) => Left,
            _ => throw new ArgumentOutOfRangeException(nameof(current))
        };
    }

    public CollectorPiece MoveToPosition(PlotPosition position) =>
        MoveToPosition(position, Forward);

    /// <summary>
    /// Replays the walk from a new start piece until the current collector equals position. If that
    /// direction ends in null, the walk is replayed from the start the other way. Returns null when
    /// position is reached in neither direction.
    /// </summary>
    public CollectorPiece MoveToPosition(PlotPosition position, NavigationSequenceDirection seekNavigationDirection)
    {
        CollectorPiece undoPiece = GetStartPiece(CollectionOrder, CollectorCount, StartPosition);

        if (undoPiece.CurrentCollector != position)
        {
            // Forward seeks with MoveNextPosition; every other value seeks backward.
            MoveDelegate undoPieceDelegate = seekNavigationDirection switch
            {
                Forward => MoveNextPosition,
                _ => MovePreviousPosition
            };

            while (undoPiece is not null && undoPiece.CurrentCollector != position)
            {
                undoPiece = undoPieceDelegate(undoPiece);
            }

            // Null means the first pass ran off the end. For example, a Forward seek to a plot
            // before StartPosition fails going forward and is then found by stepping backward.
            if (undoPiece is null)
            {
                undoPiece = GetStartPiece(CollectionOrder, CollectorCount, StartPosition);

                undoPieceDelegate = seekNavigationDirection switch
                {
                    Forward => MovePreviousPosition,
                    _ => MoveNextPosition
                };

                while (undoPiece is not null && undoPiece.CurrentCollector != position)
                {
                    undoPiece = undoPieceDelegate(undoPiece);
                }
            }
        }

        return undoPiece;
    }

    public CollectorPiece Start(int collectors, NavigationOrder collectionOrder, PlotPosition start, PlotPosition current, PlotPosition currentPrimaryCollector)
    {
        return Start(collectors, collectionOrder, start, current, currentPrimaryCollector, null, null);
    }

    /// <summary>
    /// MapSize and both starting directions must already be set, because MoveToPosition builds
    /// pieces from them.
    /// </summary>
    public CollectorPiece Start(int collectors, NavigationOrder collectionOrder, PlotPosition start, PlotPosition current, PlotPosition currentPrimaryCollector, int? leftBoundary, int? rightBoundary)
    {
        CollectionOrder = collectionOrder;
        StartPosition = start;
        CollectorCount = collectors;
        // The current directions are reset before MoveToPosition, because GetStartPiece and the
        // builders read them.
        CurrentPrimaryDirection = StartingPrimaryDirection;
        CurrentSecondaryDirection = StartingSecondaryDirection;

        CollectorPiece result = MoveToPosition(current);

        // Boundaries are stored after positioning and only when given; a null argument keeps the
        // earlier value.
        if (rightBoundary.HasValue)
        {
            RightBoundary = rightBoundary.Value;
        }

        if (leftBoundary.HasValue)
        {
            LeftBoundary = leftBoundary.Value;
        }

        return result;
    }

    /// <summary>
    /// Builds the first band at start with plotIncrement 0, so the primary builder only lays out
    /// the collectors and does not advance.
    /// </summary>
    private CollectorPiece GetStartPiece(NavigationOrder collectionOrder, int collectors, PlotPosition start)
    {
        // Every entry is start; the list only carries the collector count and the flipped flag
        // into the builder. A collectors value of 0 still gives one entry, and a negative value
        // makes the List constructor throw.
        List<PlotPosition> collectionPositions = new(collectors) { start };
        for (int i = 1; i < collectors; i++)
        {
            collectionPositions.Add(start);
        }

        // The band is flipped for NoteTaking when the starting secondary direction is Left or
        // Down, and for Harvest when the current primary direction is Down or Right. A flipped
        // band lays its extra collectors toward lower rows or ranges.
        bool isFlipped = false;
        if ((StartingSecondaryDirection.Equals(Left) && collectionOrder.Equals(NavigationOrder.NoteTaking))
            || (CurrentPrimaryDirection.Equals(Down) && collectionOrder.Equals(NavigationOrder.Harvest))
            || (CurrentPrimaryDirection.Equals(Right) && collectionOrder.Equals(NavigationOrder.Harvest))
            || (StartingSecondaryDirection.Equals(Down) && collectionOrder.Equals(NavigationOrder.NoteTaking)))
        {
            isFlipped = true;
        }

        CollectorPiece firstPiece = new(collectionPositions, isFlipped);

        // The builder is chosen by StartingPrimaryDirection, not CurrentPrimaryDirection; an
        // unknown direction throws NavigationException.
        return StartingPrimaryDirection switch
        {
            {
            } when StartingPrimaryDirection.Equals(Up) => CreateNavigationPiecePrimaryNavigationDirectionUp(firstPiece, 0),
            {
            } when StartingPrimaryDirection.Equals(Down) => CreateNavigationPiecePrimaryNavigationDirectionDown(firstPiece, 0),
            {
            } when StartingPrimaryDirection.Equals(Right) => CreateNavigationPiecePrimaryNavigationDirectionRight(firstPiece, 0),
            {
            } when StartingPrimaryDirection.Equals(Left) => CreateNavigationPiecePrimaryNavigationDirectionLeft(firstPiece, 0),
            _ => throw new Exceptions.NavigationException(Properties.Resource.UnknownNavigationDirectionError)
        };
    }

    /// <summary>
    /// Advances the band one plot (plotIncrement 1) along CurrentPrimaryDirection and tags the
    /// result with the Forward sound.
    /// </summary>
    private CollectorPiece MovePrimaryNavigationDirection(CollectorPiece currentPiece)
    {
        CollectorPiece nextPiece = CurrentPrimaryDirection switch
        {
            {
            } when CurrentPrimaryDirection.Equals(Up) => CreateNavigationPiecePrimaryNavigationDirectionUp(currentPiece, 1),
            {
            } when CurrentPrimaryDirection.Equals(Down) => CreateNavigationPiecePrimaryNavigationDirectionDown(currentPiece, 1),
            {
            } when CurrentPrimaryDirection.Equals(Right) => CreateNavigationPiecePrimaryNavigationDirectionRight(currentPiece, 1),
            {
            } when CurrentPrimaryDirection.Equals(Left) => CreateNavigationPiecePrimaryNavigationDirectionLeft(currentPiece, 1),
            _ => throw new Exceptions.NavigationException(Properties.Resource.UnknownNavigationDirectionError)
        };
        if (nextPiece != null)
        {
            nextPiece.CurrentCollectorSound = NavigationSound.Forward;
        }

        return nextPiece;
    }

    /// <summary>
    /// Returns null when the new range would exceed RangesDeep. The first collector takes the new
    /// range on the same row, and the others fill neighbouring rows, lower when flipped and higher
    /// otherwise. Rows off the map are skipped, so the piece can shrink. Example: current collector
    /// at range 3, row 4, three collectors, RowsWide 5, not flipped gives (4,4) and (4,5), and row
    /// 6 is dropped.
    /// </summary>
    private CollectorPiece CreateNavigationPiecePrimaryNavigationDirectionUp(CollectorPiece currentPiece, int plotIncrement)
    {
        if ((currentPiece.CurrentCollector.Range + plotIncrement) > MapSize.RangesDeep)
        {
            return null;
        }

        List<PlotPosition> nextPositions = new(currentPiece.NumberOfCollecters);
        PlotPosition nextPosition = new(currentPiece.CurrentCollector.Range + plotIncrement, currentPiece.CurrentCollector.Row);
        nextPositions.Add(nextPosition);
        for (int i = 1; i < currentPiece.NumberOfCollecters; i++)
        {
            if (currentPiece.IsFlipped)
            {
                int row = nextPosition.Row - i;
                if (row < 1)
                {
                    continue;
                }

                PlotPosition newNextPosition = new(nextPosition.Range, row);
                nextPositions.Add(newNextPosition);
            }
            else
            {
                int row = nextPosition.Row + i;
                if (row > MapSize.RowsWide)
                {
                    continue;
                }

                PlotPosition newNextPosition = new(nextPosition.Range, row);
                nextPositions.Add(newNextPosition);
            }
        }

        return new CollectorPiece(nextPositions, currentPiece.IsFlipped);
    }

    /// <summary>
    /// Same layout as the Up builder, but the range decreases and null is returned below range 1.
    /// </summary>
    private CollectorPiece CreateNavigationPiecePrimaryNavigationDirectionDown(CollectorPiece currentPiece, int plotIncrement)
    {
        if ((currentPiece.CurrentCollector.Range - plotIncrement) < 1)
        {
            return null;
        }

        List<PlotPosition> nextPositions = new(currentPiece.NumberOfCollecters);
        PlotPosition nextPosition = new(currentPiece.CurrentCollector.Range - plotIncrement, currentPiece.CurrentCollector.Row);
        nextPositions.Add(nextPosition);
        for (int i = 1; i < currentPiece.NumberOfCollecters; i++)
        {
            if (currentPiece.IsFlipped)
            {
                int row = nextPosition.Row - i;
                if (row < 1)
                {
                    continue;
                }

                PlotPosition newNextPosition = new(nextPosition.Range, row);
                nextPositions.Add(newNextPosition);
            }
            else
            {
                int row = nextPosition.Row + i;
                if (row > MapSize.RowsWide)
                {
                    continue;
                }

                PlotPosition newNextPosition = new(nextPosition.Range, row);
                nextPositions.Add(newNextPosition);
            }
        }

        // && binds before ||, so the piece is flipped when it already was, or when NoteTaking runs
        // with secondary Left. The rows above follow currentPiece.IsFlipped, so a newly set flag
        // only affects later steps.
        bool isFlipped = CollectionOrder.Equals(NavigationOrder.NoteTaking) && CurrentSecondaryDirection.Equals(Left) || currentPiece.IsFlipped;
        return new CollectorPiece(nextPositions, isFlipped);
    }

    /// <summary>
    /// Moves along rows and spreads the collectors over neighbouring ranges, lower when flipped and
    /// higher otherwise, skipping ranges outside 1..RangesDeep. Returns null below row 1; the Right
    /// builder mirrors this up to RowsWide.
    /// </summary>
    private CollectorPiece CreateNavigationPiecePrimaryNavigationDirectionLeft(CollectorPiece currentPiece, int plotIncrement)
    {
        if ((currentPiece.CurrentCollector.Row - plotIncrement) < 1)
        {
            return null;
        }

        List<PlotPosition> nextPositions = new(currentPiece.NumberOfCollecters);
        PlotPosition nextPosition = new(currentPiece.CurrentCollector.Range, currentPiece.CurrentCollector.Row - plotIncrement);
        nextPositions.Add(nextPosition);
        for (int i = 1; i < currentPiece.NumberOfCollecters; i++)
        {
            if (currentPiece.IsFlipped)
            {
                int range = nextPosition.Range - i;
                if (range < 1)
                {
                    continue;
                }

                PlotPosition newNextPosition = new(range, nextPosition.Row);
                nextPositions.Add(newNextPosition);
            }
            else
            {
                int range = nextPosition.Range + i;
                if (range > MapSize.RangesDeep)
                {
                    continue;
                }

                PlotPosition newNextPosition = new(range, nextPosition.Row);
                nextPositions.Add(newNextPosition);
            }
        }

        return new CollectorPiece(nextPositions, currentPiece.IsFlipped);
    }

    private CollectorPiece CreateNavigationPiecePrimaryNavigationDirectionRight(CollectorPiece currentPiece, int plotIncrement)
    {
        if ((currentPiece.CurrentCollector.Row + plotIncrement) > MapSize.RowsWide)
        {
            return null;
        }

        List<PlotPosition> nextPositions = new(currentPiece.NumberOfCollecters);
        PlotPosition nextPosition = new(currentPiece.CurrentCollector.Range, currentPiece.CurrentCollector.Row + plotIncrement);
        nextPositions.Add(nextPosition);
        for (int i = 1; i < currentPiece.NumberOfCollecters; i++)
        {
            if (currentPiece.IsFlipped)
            {
                int range = nextPosition.Range - i;
                if (range < 1)
                {
                    continue;
                }

                PlotPosition newNextPosition = new(range, nextPosition.Row);
                nextPositions.Add(newNextPosition);
            }
            else
            {
                int range = nextPosition.Range + i;
                if (range > MapSize.RangesDeep)
                {
                    continue;
                }

                PlotPosition newNextPosition = new(range, nextPosition.Row);
                nextPositions.Add(newNextPosition);
            }
        }

        return new CollectorPiece(nextPositions, currentPiece.IsFlipped);
    }

    /// <summary>
    /// Shifts the band to a new line in CurrentSecondaryDirection and tags it with the
    /// ChangeDirection sound.
    /// </summary>
    private CollectorPiece MoveSecondaryNavigationDirection(CollectorPiece currentPiece)
    {
        CollectorPiece nextPiece = CurrentSecondaryDirection switch
        {
            {
            } when CurrentSecondaryDirection.Equals(Up) => CreateNavigationPieceSecondaryNavigationDirectionUp(currentPiece),
            {
            } when CurrentSecondaryDirection.Equals(Down) => CreateNavigationPieceSecondaryNavigationDirectionDown(currentPiece),
            {
            } when CurrentSecondaryDirection.Equals(Right) => CreateNavigationPieceSecondaryNavigationDirectionRight(currentPiece),
            {
            } when CurrentSecondaryDirection.Equals(Left) => CreateNavigationPieceSecondaryNavigationDirectionLeft(currentPiece),
            _ => throw new Exceptions.NavigationException(Properties.Resource.UnknownNavigationDirectionError)
        };
        if (nextPiece != null)
        {
            nextPiece.CurrentCollectorSound = NavigationSound.ChangeDirection;
        }

        return nextPiece;
    }

    /// <summary>
    /// Starts a new line at higher ranges, on the row where the primary pass begins: RowsWide for
    /// primary Left, 1 otherwise.
    /// </summary>
    private CollectorPiece CreateNavigationPieceSecondaryNavigationDirectionUp(CollectorPiece currentPiece)
    {
        int remainingSerpentine = RemainingSerpentine(currentPiece);
        if (remainingSerpentine < 1)
        {
            return null;
        }

        // Example: CollectorCount 3, RangesDeep 10, unflipped band whose last collector is on
        // range 9. RemainingSerpentine is 1, so only range 10 is built.
        int count = Math.Min(CollectorCount, remainingSerpentine);
        List<PlotPosition> nextPositions = new(count);

        int row = CurrentPrimaryDirection.Equals(Left) ? MapSize.RowsWide : 1;
        int range;
        short incrementRange = 1;

        // Flipped Harvest starts count ranges past CurrentCollector and counts down; for example,
        // current range 3 with count 2 gives ranges 5 and 4. Otherwise the line starts one past
        // LastCollector, or one past CurrentCollector for flipped NoteTaking.
        if (CollectionOrder.Equals(NavigationOrder.Harvest))
        {
            range = currentPiece.IsFlipped ? currentPiece.CurrentCollector.Range + count : currentPiece.LastCollector.Range + 1;
        }
        else
        {
            range = currentPiece.IsFlipped ? currentPiece.CurrentCollector.Range + 1 : currentPiece.LastCollector.Range + 1;
        }

        if (currentPiece.IsFlipped)
        {
            incrementRange = -1;
        }

        PlotPosition nextPosition = new(range, row);
        nextPositions.Add(nextPosition);
        for (int i = 1; i < count; i++)
        {
            PlotPosition newNextPosition = new(range + (i * incrementRange), nextPosition.Row);
            nextPositions.Add(newNextPosition);
        }

        return new CollectorPiece(nextPositions, currentPiece.IsFlipped);
    }

    private CollectorPiece CreateNavigationPieceSecondaryNavigationDirectionDown(CollectorPiece currentPiece)
    {
        int remainingSerpentine = RemainingSerpentine(currentPiece);
        if (remainingSerpentine < 1)
        {
            return null;
        }

        int count = Math.Min(CollectorCount, remainingSerpentine);
        List<PlotPosition> nextPositions = new(count);

        int row = CurrentPrimaryDirection.Equals(Left) ? MapSize.RowsWide : 1;
        int range;
        short incrementRange = -1;

        if (CollectionOrder.Equals(NavigationOrder.Harvest))
        {
            // Unflipped Harvest starts count ranges below CurrentCollector; flipped Harvest and
            // every NoteTaking case start one below LastCollector.
            range = currentPiece.IsFlipped ? currentPiece.LastCollector.Range - 1 : currentPiece.CurrentCollector.Range - count;
        }
        else
        {
            range = currentPiece.LastCollector.Range - 1;
        }

        if (currentPiece.IsFlipped)
        {
            incrementRange = 1;
        }

        PlotPosition nextPosition = new(range, row);
        nextPositions.Add(nextPosition);
        for (int i = 1; i < count; i++)
        {
            // Subtracting a negative incrementRange climbs when the band is unflipped. For
            // example, current range 8 with count 3 gives ranges 5, 6, 7; a flipped band descends.
            PlotPosition newNextPosition = new(range - (i * incrementRange), nextPosition.Row);
            nextPositions.Add(newNextPosition);
        }

        return new CollectorPiece(nextPositions, currentPiece.IsFlipped);
    }

    /// <summary>
    /// Starts a new line at lower rows, on the range where the primary pass begins: RangesDeep for
    /// primary Down, 1 otherwise.
    /// </summary>
    private CollectorPiece CreateNavigationPieceSecondaryNavigationDirectionLeft(CollectorPiece currentPiece)
    {
        int remainingSerpentine = RemainingSerpentine(currentPiece);
        if (remainingSerpentine < 1)
        {
            return null;
        }

        int range = CurrentPrimaryDirection.Equals(Down) ? MapSize.RangesDeep : 1;
        int count = Math.Min(CollectorCount, remainingSerpentine);
        List<PlotPosition> nextPositions = new(count);

        int row;
        short incrementRow = -1;

        // Unflipped Harvest starts count rows below CurrentCollector and climbs back toward it;
        // for example, row 6 with count 2 gives rows 4 and 5. The other cases start one row below
        // the band's edge.
        if (CollectionOrder.Equals(NavigationOrder.Harvest) && remainingSerpentine > 1)
        {
            row = currentPiece.IsFlipped ? currentPiece.LastCollector.Row - 1 : currentPiece.CurrentCollector.Row - count;
        }
        else
        {
            row = currentPiece.IsFlipped ? currentPiece.LastCollector.Row - 1 : currentPiece.CurrentCollector.Row - 1;
        }

        if (currentPiece.IsFlipped)
        {
            incrementRow = 1;
        }

        PlotPosition nextPosition = new(range, row);
        nextPositions.Add(nextPosition);
        for (int i = 1; i < count; i++)
        {
            PlotPosition newNextPosition = new(nextPosition.Range, row - (i * incrementRow));
            nextPositions.Add(newNextPosition);
        }

        return new CollectorPiece(nextPositions, currentPiece.IsFlipped);
    }

    /// <summary>
    /// Starts a new line at higher rows, on the same starting range as the Left builder. Flipped
    /// Harvest starts count rows past CurrentCollector and descends; for example, row 2 with count
    /// 3 gives rows 5, 4, 3.
    /// </summary>
    private CollectorPiece CreateNavigationPieceSecondaryNavigationDirectionRight(CollectorPiece currentPiece)
    {
        int remainingSerpentine = RemainingSerpentine(currentPiece);
        if (remainingSerpentine < 1)
        {
            return null;
        }

        int range = CurrentPrimaryDirection.Equals(Down) ? MapSize.RangesDeep : 1;
        int count = Math.Min(CollectorCount, remainingSerpentine);
        List<PlotPosition> nextPositions = new(count);

        int row;
        int incrementRow = 1;

        if (CollectionOrder.Equals(NavigationOrder.Harvest))
        {
            row = currentPiece.IsFlipped ? currentPiece.CurrentCollector.Row + count : currentPiece.LastCollector.Row + 1;
        }
        else
        {
            row = currentPiece.IsFlipped ? currentPiece.CurrentCollector.Row + 1 : currentPiece.LastCollector.Row + 1;
        }

        if (currentPiece.IsFlipped)
        {
            incrementRow = -1;
        }

        PlotPosition nextPosition = new(range, row);
        nextPositions.Add(nextPosition);
        for (int i = 1; i < count; i++)
        {
            PlotPosition newNextPosition = new(nextPosition.Range, row + (i * incrementRow));
            nextPositions.Add(newNextPosition);
        }

        return new CollectorPiece(nextPositions, currentPiece.IsFlipped);
    }

    /// <summary>
    /// Counts the lines left beyond the band in the secondary direction, measured from its outer
    /// collector, which is CurrentCollector or LastCollector depending on IsFlipped. Returns 0 when
    /// no case matches, and the secondary builders then return null.
    /// </summary>
    private int RemainingSerpentine(CollectorPiece currentPiece)
    {
        int remainingSerpentine = 0;
        switch (CurrentPrimaryDirection)
        {
            // The when clause covers both Up and Down. Example: RowsWide 10, unflipped band whose
            // last collector is on row 7, leaves 3 rows.
            case NavigationDirection.Up or NavigationDirection.Down when CurrentSecondaryDirection == NavigationDirection.Right:
                remainingSerpentine = currentPiece.IsFlipped
                    ? MapSize.RowsWide - currentPiece.CurrentCollector.Row
                    : MapSize.RowsWide - currentPiece.LastCollector.Row;
                break;
            // With any other secondary direction, rows are counted toward row 1; an unflipped
            // current collector on row 4 leaves 3.
            case NavigationDirection.Up or NavigationDirection.Down:
                remainingSerpentine = currentPiece.IsFlipped
                    ? currentPiece.LastCollector.Row - 1
                    : currentPiece.CurrentCollector.Row - 1;
                break;
            // The same rule across ranges for primary Right or Left: toward RangesDeep when the
            // secondary direction is Up, toward range 1 otherwise.
            case NavigationDirection.Right or NavigationDirection.Left when CurrentSecondaryDirection == NavigationDirection.Up:
                remainingSerpentine = currentPiece.IsFlipped
                    ? MapSize.RangesDeep - currentPiece.CurrentCollector.Range
                    : MapSize.RangesDeep - currentPiece.LastCollector.Range;
                break;
            case NavigationDirection.Right or NavigationDirection.Left:
                remainingSerpentine = currentPiece.IsFlipped
                    ? currentPiece.LastCollector.Range - 1
                    : currentPiece.CurrentCollector.Range - 1;
                break;
        }

        return remainingSerpentine;
    }
}

/*
 * Tracks the observation position of a group of collectors moving over a plot map in a chosen
 * pattern, and reports each move through sounds and async events. Navigator delegates path logic
 * to an IPatternNavigator built from the pattern. It can work on a sub-map: positions are stored
 * in sub-map coordinates starting at 1, and the public API converts them to and from the full map
 * by adding or subtracting two offsets. Move methods take a one-slot semaphore and release it
 * before raising events or playing sounds. Peek and path queries step a copy of the piece, or a
 * separate navigator, so the live position stays where it is.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Alta.Exceptions;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.Navigation
{
    public class Navigator : INavigator, IDisposable
    {
        private readonly INavigationSoundPlayer _navigationSoundPlayer;
        private readonly IPatternNavigator _patternNavigator;
        /// <summary>
        /// Single-slot lock that serializes moves. Each move releases it before raising events, so
        /// a handler that calls back into a move method doesn't wait on it.
        /// </summary>
        private readonly SemaphoreSlim _navigationLock = new(1, 1);
        /// <summary>
        /// Offsets are added to sub-map coordinates to get full-map coordinates; both stay 0 unless
        /// the sub-map constructor sets them.
        /// </summary>
        private int _subMapRangeOffset;
        private int _subMapRowOffset;

        /// <summary>
        /// Full-map constructor with no left or right boundary.
        /// </summary>
        public Navigator(INavigationSoundPlayer navigationSoundsPlayer, MapSize size, NavigationPattern pattern, int collectors, NavigationOrder collectionOrder, PlotPosition start, PlotPosition current, PlotPosition currentPrimaryCollector, NavigationDirection startPrimary, NavigationDirection startSecondary)
            : this(navigationSoundsPlayer, size, pattern, collectors, collectionOrder, start, current, currentPrimaryCollector, startPrimary, startSecondary, null, null)
        {
        }

        public Navigator(INavigationSoundPlayer navigationSoundPlayer, MapSize size, NavigationPattern pattern, int collectors, NavigationOrder collectionOrder, PlotPosition start, PlotPosition current, PlotPosition currentPrimaryCollector, NavigationDirection startPrimary, NavigationDirection startSecondary, int? leftBoundary, int? rightBoundary)
        {
            if (size.RangesDeep <= 0)
            {
                throw new MapSizeException(Resource.RangesDeepCanNotBeNegativeOrZero);
            }

            if (size.RowsWide <= 0)
            {
                throw new MapSizeException(Resource.RowsWideCanNotBeNegativeOrZero);
            }

            if (collectors <= 0)
            {
                throw new NavigationException(Resource.NumberOfCollectorsCanNotBeNegativeOrZero);
            }

            if (startPrimary == startSecondary)
            {
                throw new NavigationException(ELBELIA.Alta.Properties.Resource.TheStartingPrimaryDirectionCanNotMatchTheStartingSecondaryDirection_Navigator_Navigator);
            }

            _navigationSoundPlayer = navigationSoundPlayer ?? throw new ArgumentNullException(nameof(navigationSoundPlayer));
            _subMapRangeOffset = 0;
            _subMapRowOffset = 0;
            Pattern = pattern;
            // Direction and size must be set on the pattern navigator before Start is called
            // below, since Start builds the first piece from them.
            _patternNavigator = PatternNavigatorFactory.CreatePatternNavigator(Pattern);
            _patternNavigator.StartingPrimaryDirection = startPrimary;
            _patternNavigator.StartingSecondaryDirection = startSecondary;
            _patternNavigator.MapSize = size;

            this.Collectors = _patternNavigator.Start(collectors, collectionOrder, start, current, currentPrimaryCollector, leftBoundary, rightBoundary);
        }

        /// <summary>
        /// Sub-map constructor. For example, a sub-map from (3,5) to (10,12) gives a range offset
        /// of 2, a row offset of 4 and an 8 by 8 map, so the full-map plot (3,5) is held as (1,1).
        /// </summary>
        public Navigator(INavigationSoundPlayer navigationSoundPlayer, MapSize size, MapDimensions subMapDimensions, NavigationPattern pattern, int collectors, NavigationOrder collectionOrder, PlotPosition start, PlotPosition current, PlotPosition currentPrimaryCollector, NavigationDirection startPrimary, NavigationDirection startSecondary, int? leftBoundary, int? rightBoundary)
        {
            if (size.RangesDeep <= 0)
            {
                throw new MapSizeException(Resource.RangesDeepCanNotBeNegativeOrZero);
            }

            if (size.RowsWide <= 0)
            {
                throw new MapSizeException(Resource.RowsWideCanNotBeNegativeOrZero);
            }

            if (collectors <= 0)
            {
                throw new NavigationException(Resource.NumberOfCollectorsCanNotBeNegativeOrZero);
            }

            _navigationSoundPlayer = navigationSoundPlayer ?? throw new ArgumentNullException(nameof(navigationSoundPlayer));
            // Offsets must be set before RemoveSubMapOffset is used on the start positions below.
            CalculateSubMapOffsets(subMapDimensions);

            Pattern = pattern;
            _patternNavigator = PatternNavigatorFactory.CreatePatternNavigator(Pattern);
            _patternNavigator.StartingPrimaryDirection = startPrimary;
            _patternNavigator.StartingSecondaryDirection = startSecondary;
            _patternNavigator.MapSize = CalculateSubMapSize(subMapDimensions);
            // A null boundary stays null through the lifted subtraction; others are shifted into
            // sub-map rows.
            Collectors = _patternNavigator.Start(collectors, collectionOrder, RemoveSubMapOffset(start), RemoveSubMapOffset(current), RemoveSubMapOffset(currentPrimaryCollector), leftBoundary - _subMapRowOffset, rightBoundary - _subMapRowOffset);
        }

        public event EventHandler<CurrentCollectorPieceChangedEventArgs> CurrentCollectorPieceChanged;

        public event EventHandler<AsyncEventArgs> NavigationPathCompleted;

        public event EventHandler<PlotChangedEventArgs> PlotChanged;

        public event EventHandler<AsyncEventArgs> RowCompleted;

        /// <summary>
        /// The getter returns null when the pattern navigator has no boundary. The setter ignores
        /// null, so a boundary can't be cleared through this property.
        /// </summary>
        public int? LeftBoundary
        {
            get => _patternNavigator.LeftBoundary + _subMapRowOffset;
            set
            {
                if (value.HasValue)
                {
                    _patternNavigator.LeftBoundary = value.Value - _subMapRowOffset;
                }
            }
        }

        public int? RightBoundary
        {
            get => _patternNavigator.RightBoundary + _subMapRowOffset;
            set
            {
                if (value.HasValue)
                {
                    _patternNavigator.RightBoundary = value.Value - _subMapRowOffset;
                }
            }
        }

        /// <summary>
        /// Live piece in sub-map coordinates; the public members convert it before returning it.
        /// </summary>
        private CollectorPiece Collectors { get; set; }

        /// <summary>
        /// One-based index of the current collector within the piece, or -1 when there is no piece
        /// or no match. For example, with collectors [A, B, C] and current B it returns 2.
        /// </summary>
        public int CurrentObserver
        {
            get
            {
                if (CurrentCollectorPiece == null)
                {
                    return -1;
                }

                var i = 1;

                foreach (var plotPosition in CurrentCollectorPiece.Collectors)
                {
                    if (plotPosition.Equals(CurrentCollectorPiece.CurrentCollector))
                    {
                        return i;
                    }

                    i++;
                }

                return -1;
            }
        }

        public int NumberOfObservers => CurrentCollectorPiece?.NumberOfCollecters ?? 0;

        /// <summary>
        /// With zero offsets this returns the live piece object itself; otherwise it returns a new
        /// translated copy on each read.
        /// </summary>
        public ICollectorPiece CurrentCollectorPiece
        {
            get
            {
                if (_subMapRangeOffset == 0 && _subMapRowOffset == 0)
                {
                    return Collectors;
                }

                var placements = Collectors.Collectors.Select(ApplySubMapOffset).ToList();
                return new CollectorPiece(placements, Collectors.IsFlipped)
                {
                    CurrentCollector = ApplySubMapOffset(Collectors.CurrentCollector)
                };
            }
        }

        /// <summary>
        /// Throws ArgumentNullException through ApplySubMapOffset when the piece has no current
        /// collector.
        /// </summary>
        public PlotPosition CurrentObserverPlot => ApplySubMapOffset(Collectors.CurrentCollector);

        public PlotPosition CurrentPrimaryObserverPlot => ApplySubMapOffset(Collectors.CurrentPrimaryCollector);

        public NavigationDirection CurrentPrimaryDirection => _patternNavigator.CurrentPrimaryDirection;

        public NavigationDirection CurrentSecondaryDirection => _patternNavigator.CurrentSecondaryDirection;

        public NavigationOrder NavigationOrder => _patternNavigator.CollectionOrder;

        public NavigationPattern Pattern { get; }

        public NavigationDirection StartingPrimaryDirection => _patternNavigator.StartingPrimaryDirection;

        public NavigationDirection StartingSecondaryDirection => _patternNavigator.StartingSecondaryDirection;

        /// <summary>
        /// Both list methods walk a separate navigator and leave the live position unchanged.
        /// </summary>
        public IList<PlotPosition> GetNextList(PlotPosition startingPlot, int numberOfItems) => GetNavigationPath(startingPlot, numberOfItems, NavigationSequenceDirection.Forward);

        public IList<PlotPosition> GetPreviousList(PlotPosition startingPlot, int numberOfItems) => GetNavigationPath(startingPlot, numberOfItems, NavigationSequenceDirection.Backward);

        /// <summary>
        /// Advances a whole piece: it jumps to the piece's last collector, then asks the pattern
        /// for the next piece. At the end of the path it plays the end sound and raises PlotChanged
        /// flagged true, CurrentCollectorPieceChanged with the same piece on both sides, and
        /// NavigationPathCompleted, then returns false.
        /// </summary>
        public async ValueTask<bool> MoveCollectorPieceNext()
        {
            using var navLock = await GetNavLockAsync();

            // MoveToLastCollector acts on the live piece, so the current collector moves to the
            // last one even when no next piece follows.
            if (Collectors != null && Collectors.MoveToLastCollector())
            {
                var nextPiece = _patternNavigator.MoveNextPosition(Collectors);

                if (nextPiece != null)
                {
                    await UpdateCollectorPiece(nextPiece, navLock);
                    navLock.Unlock();
                    _navigationSoundPlayer.Play(nextPiece.CurrentCollectorSound);
                    await RaisePlotChanged(new PlotChangedEventArgs(false, CurrentObserverPlot));

                    return true;
                }
            }

            navLock.Unlock();
            await RaisePlotChanged(new PlotChangedEventArgs(true, CurrentCollectorPiece.CurrentCollector));
            _navigationSoundPlayer.Play(NavigationSound.End);
            await RaiseCurrentCollectorPieceChanged(new CurrentCollectorPieceChangedEventArgs(CurrentCollectorPiece, CurrentCollectorPiece, false));
            await RaiseNavigationPathCompleted();

            return false;
        }

        /// <summary>
        /// The position is in full-map coordinates. The move is flagged as a location change, so
        /// subscribers can tell a jump from a step.
        /// </summary>
        public async ValueTask MoveToAnyLocation(PlotPosition position, bool resetObserver = false)
        {
            using var navLock = await GetNavLockAsync();
            var piece = _patternNavigator.MoveToPosition(RemoveSubMapOffset(position));

            if (resetObserver)
            {
                piece.Reset();
            }

            await UpdateCollectorPiece(piece, navLock, true);

            if (Collectors != null)
            {
                navLock.Unlock();
                _navigationSoundPlayer.Play(Collectors.CurrentCollectorSound);
            }
        }

        /// <summary>
        /// Steps one collector forward. The current collector is saved first so it can be restored
        /// on the live piece when the pattern reports the end.
        /// </summary>
        public async ValueTask<bool> MoveToNextLocation()
        {
            using var navLock = await GetNavLockAsync();
            var currentCollector = Collectors.CurrentCollector;
            var piece = _patternNavigator.MoveNextPosition(Collectors);

            if (piece != null)
            {
                // Evaluated on the new piece before it replaces the live one, using the pattern
                // navigator's current primary direction.
                var rowCompleted = IsStartOfCurrentPrimaryDirection(piece);
                var isSame = await UpdateCollectorPiece(piece, navLock);

                navLock.Unlock();
                _navigationSoundPlayer.Play(piece.CurrentCollectorSound);

                // UpdateCollectorPiece returns true only after it has already raised PlotChanged,
                // so this raises it in the other case, such as when the same piece object came
                // back.
                if (!isSame)
                {
                    await RaisePlotChanged(new PlotChangedEventArgs(false, CurrentObserverPlot));
                }

                if (rowCompleted)
                {
                    await RaiseRowCompleted();
                }

                return true;
            }

            Collectors.CurrentCollector = currentCollector;
            navLock.Unlock();
            _navigationSoundPlayer.Play(NavigationSound.End);
            await RaisePlotChanged(new PlotChangedEventArgs(true, CurrentObserverPlot));
            await RaiseCurrentCollectorPieceChanged(new CurrentCollectorPieceChangedEventArgs(CurrentCollectorPiece, CurrentCollectorPiece, false));
            await RaiseNavigationPathCompleted();

            return false;
        }

        /// <summary>
        /// Steps one collector back. Unlike MoveToNextLocation, reaching the start raises no
        /// events; it only plays the end sound and restores the saved current collector.
        /// </summary>
        public async ValueTask<bool> MoveToPreviousLocation()
        {
            using var navLock = await GetNavLockAsync();
            var currentCollector = Collectors.CurrentCollector;
            var piece = _patternNavigator.MovePreviousPosition(Collectors);

            if (piece != null)
            {
                await UpdateCollectorPiece(piece, navLock);
                navLock.Unlock();
                _navigationSoundPlayer.Play(piece.CurrentCollectorSound);
                await RaisePlotChanged(new PlotChangedEventArgs(false, CurrentObserverPlot));

                return true;
            }

            navLock.Unlock();
            _navigationSoundPlayer.Play(NavigationSound.End);
            Collectors.CurrentCollector = currentCollector;

            return false;
        }

        /// <summary>
        /// Returns the next plot without moving: it steps a copy of the piece forward, then steps
        /// back and restores the boundaries, undoing changes the step may make to the pattern
        /// navigator's state. Sounds are muted meanwhile. Returns null at the end of the path.
        /// </summary>
        public PlotPosition PeekNext()
        {
            using var navLock = GetNavLock();
            _navigationSoundPlayer.Disable = true;
            var left = LeftBoundary;
            var right = RightBoundary;
            var nextPiece = _patternNavigator.MoveNextPosition(new CollectorPiece(Collectors));

            if (nextPiece == null)
            {
                _navigationSoundPlayer.Disable = false;
                return null;
            }

            var position = nextPiece.CurrentCollector;
            _patternNavigator.MovePreviousPosition(nextPiece);
            _navigationSoundPlayer.Disable = false;
            // The boundaries were read through the public properties, which add the offset, and
            // are written back through setters that subtract it, so the stored values come back
            // unchanged.
            RightBoundary = right;
            LeftBoundary = left;

            return ApplySubMapOffset(position);
        }

        /// <summary>
        /// Like PeekNext but for the next whole piece: the copy starts from its last collector, as
        /// in MoveCollectorPieceNext, and the result is returned in full-map coordinates.
        /// </summary>
        public ICollectorPiece PeekNextCollectorPiece()
        {
            using var navLock = GetNavLock();
            _navigationSoundPlayer.Disable = true;
            var left = LeftBoundary;
            var right = RightBoundary;
            var swap = new CollectorPiece(Collectors.Collectors, Collectors.IsFlipped);
            swap.MoveToLastCollector();
            var nextPiece = _patternNavigator.MoveNextPosition(swap);

            if (nextPiece == null)
            {
                _navigationSoundPlayer.Disable = false;
                return null;
            }

            _patternNavigator.MovePreviousPosition(nextPiece);
            _navigationSoundPlayer.Disable = false;
            RightBoundary = right;
            LeftBoundary = left;

            return ApplySubMapOffset(nextPiece);
        }

        /// <summary>
        /// Observers are numbered from 1; a number outside 1 to NumberOfObservers gives null.
        /// </summary>
        public PlotPosition GetPlotForObserver(int observer)
        {
            if (observer < 1 || observer > NumberOfObservers)
            {
                return null;
            }

            return CurrentCollectorPiece.Collectors[observer - 1];
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A null piece gives null. With zero offsets it returns a copy, so callers never get the
        /// live object back.
        /// </summary>
        private CollectorPiece ApplySubMapOffset(CollectorPiece collectorPiece)
        {
            if (collectorPiece == null)
            {
                return null;
            }

            if (_subMapRangeOffset == 0 && _subMapRowOffset == 0)
            {
                return new CollectorPiece(collectorPiece);
            }

            var placements = collectorPiece.Collectors.Select(ApplySubMapOffset).ToList();

            return new CollectorPiece(placements, collectorPiece.IsFlipped)
            {
                CurrentCollector = ApplySubMapOffset(collectorPiece.CurrentCollector)
            };
        }

        private PlotPosition ApplySubMapOffset(PlotPosition current)
        {
            if (current == null)
            {
                throw new ArgumentNullException(nameof(current));
            }

            return new PlotPosition(current.Range + _subMapRangeOffset, current.Row + _subMapRowOffset);
        }

        /// <summary>
        /// Offsets are the sub-map start minus 1, so sub-map position (1,1) maps back to the start
        /// position.
        /// </summary>
        private void CalculateSubMapOffsets(MapDimensions dimensions)
        {
            _subMapRangeOffset = dimensions.StartPosition.Range - 1;
            _subMapRowOffset = dimensions.StartPosition.Row - 1;
        }

        /// <summary>
        /// Inclusive size. A range span from 3 to 10 gives 10 - 3 + 1 = 8 ranges deep.
        /// </summary>
        private MapSize CalculateSubMapSize(MapDimensions subMapDimensions) => new(subMapDimensions.EndPosition.Range - subMapDimensions.StartPosition.Range + 1, subMapDimensions.EndPosition.Row - subMapDimensions.StartPosition.Row + 1);

        /// <summary>
        /// Builds a separate navigator for the same pattern and map size, starts it at
        /// startingPlot, and records up to numberOfItems positions in full-map coordinates. It
        /// stops early at the end of the path. The starting plot itself is not included.
        /// </summary>
        public IList<PlotPosition> GetNavigationPath(PlotPosition startingPlot, int numberOfItems, NavigationSequenceDirection direction)
        {
            var patternNavigator = PatternNavigatorFactory.CreatePatternNavigator(Pattern);
            patternNavigator.MapSize = _patternNavigator.MapSize;
            startingPlot = RemoveSubMapOffset(startingPlot);
            CollectorPiece testCollector;

            // _patternNavigator comes from the same Pattern through the same factory, which is why
            // the cast on the next line is expected to succeed. The circular pattern continues
            // from the current directions, boundaries and current primary collector. Other
            // patterns restart from the starting directions and start position.
            if (patternNavigator is NewCircularPatternNavigator)
            {
                var orgNav = (NewCircularPatternNavigator)_patternNavigator;
                patternNavigator.StartingPrimaryDirection = _patternNavigator.CurrentPrimaryDirection;
                patternNavigator.StartingSecondaryDirection = _patternNavigator.CurrentSecondaryDirection;

                testCollector = ((NewCircularPatternNavigator)patternNavigator).Start(
                    _patternNavigator.CollectorCount,
                    NavigationOrder,
                    Collectors.CurrentPrimaryCollector,
                    startingPlot,
                    startingPlot,
                    orgNav.LeftBoundary,
                    orgNav.RightBoundary);
            }
            else
            {
                patternNavigator.StartingPrimaryDirection = _patternNavigator.StartingPrimaryDirection;
                patternNavigator.StartingSecondaryDirection = _patternNavigator.StartingSecondaryDirection;

                testCollector = patternNavigator.Start(
                    _patternNavigator.CollectorCount,
                    NavigationOrder,
                    _patternNavigator.StartPosition,
                    startingPlot,
                    startingPlot);
            }

            if (testCollector == null)
            {
                // If the path can't start, the result is an empty list; numberOfItems only sets
                // its capacity.
                return new List<PlotPosition>(numberOfItems);
            }

            var pathPoints = new List<PlotPosition>();

            for (var i = 0; i < numberOfItems; i++)
            {
                testCollector = direction switch
                {
                    NavigationSequenceDirection.Forward => patternNavigator.MoveNextPosition(testCollector),
                    NavigationSequenceDirection.Backward => patternNavigator.MovePreviousPosition(testCollector),
                    _ => throw new ArgumentOutOfRangeException(nameof(direction))
                };

                if (testCollector == null)
                {
                    break;
                }

                pathPoints.Add(ApplySubMapOffset(testCollector.CurrentCollector));
            }

            return pathPoints;
        }

        /// <summary>
        /// True only when the current collector is the primary one and sits on the edge checked for
        /// the current primary direction. Up checks range 1, Down the last range, Left the last
        /// row, and Right row 1. For example, moving Down on a 20-range map with the primary
        /// collector at range 20 gives true. MoveToNextLocation uses this to raise RowCompleted.
        /// </summary>
        public bool IsStartOfCurrentPrimaryDirection(CollectorPiece piece)
        {
            if (piece.CurrentCollector != piece.CurrentPrimaryCollector)
            {
                return false;
            }

            var last = _patternNavigator.CurrentPrimaryDirection switch
            {
                NavigationDirection.Up => piece.CurrentCollector.Range is <= 1,
                NavigationDirection.Down => piece.CurrentCollector.Range >= _patternNavigator.MapSize.RangesDeep,
                NavigationDirection.Left => piece.CurrentCollector.Row >= _patternNavigator.MapSize.RowsWide,
                NavigationDirection.Right => piece.CurrentCollector.Row is <= 1,
                _ => false
            };

            return last;
        }

        /// <summary>
        /// Jumps to the last range and last row of the navigated map. These are sub-map
        /// coordinates, so no offset is removed. No sound is played.
        /// </summary>
        public async ValueTask MoveToEnd()
        {
            using var navLock = await GetNavLockAsync();

            await UpdateCollectorPiece(_patternNavigator.MoveToPosition(new PlotPosition(_patternNavigator.MapSize.RangesDeep, _patternNavigator.MapSize.RowsWide)), navLock);
        }

        private async ValueTask RaiseCurrentCollectorPieceChanged(CurrentCollectorPieceChangedEventArgs e) => await CurrentCollectorPieceChanged.InvokeAsync(this, e);

        private async ValueTask RaiseNavigationPathCompleted() => await NavigationPathCompleted.InvokeAsync(this, null);

        protected async ValueTask RaisePlotChanged(PlotChangedEventArgs e) => await PlotChanged.InvokeAsync(this, e);

        private async ValueTask RaiseRowCompleted() => await RowCompleted.InvokeAsync(this, null);

        /// <summary>
        /// Inverse of the plot overload of ApplySubMapOffset. It has no null check.
        /// </summary>
        private PlotPosition RemoveSubMapOffset(PlotPosition current) => new(current.Range - _subMapRangeOffset, current.Row - _subMapRowOffset);

        /// <summary>
        /// Returns to the pattern navigator's start position and raises the change events, without
        /// playing a sound.
        /// </summary>
        public async ValueTask ResetToStartingPlot()
        {
            using var navLock = await GetNavLockAsync();

            await UpdateCollectorPiece(_patternNavigator.MoveToPosition(_patternNavigator.StartPosition), navLock);
        }

        /// <summary>
        /// Wraps the semaphore release in a NavLock, so a method can release it early with Unlock
        /// or at the end of its using block.
        /// </summary>
        private async ValueTask<NavLock> GetNavLockAsync()
        {
            var ls = await _navigationLock.WaitAsyncAsDisposable();

            return new NavLock(ls);
        }

        private NavLock GetNavLock()
        {
            var ls = _navigationLock.WaitAsDisposable();

            return new NavLock(ls);
        }

        /// <summary>
        /// Replaces the live piece and, when the object changed, releases the caller's lock and
        /// raises CurrentCollectorPieceChanged and then PlotChanged in full-map coordinates.
        /// Returns true only when PlotChanged was raised, so callers use it to avoid raising that
        /// event twice.
        /// </summary>
        private async ValueTask<bool> UpdateCollectorPiece(CollectorPiece value, NavLock navLock, bool isLocationChange = false)
        {
            var oldPiece = Collectors;
            Collectors = value;
            CurrentCollectorPieceChangedEventArgs args;

            // Translated copies go to subscribers only when an offset is positive; otherwise they
            // get the live objects.
            if (_subMapRangeOffset > 0 || _subMapRowOffset > 0)
            {
                args = new CurrentCollectorPieceChangedEventArgs(ApplySubMapOffset(oldPiece), ApplySubMapOffset(Collectors), isLocationChange);
            }
            else
            {
                args = new CurrentCollectorPieceChangedEventArgs(oldPiece, Collectors, isLocationChange);
            }

            if (oldPiece != value)
            {
                navLock.Unlock();
                await RaiseCurrentCollectorPieceChanged(args);

                if (args.Current != null)
                {
                    await RaisePlotChanged(new PlotChangedEventArgs(false, args.Current.CurrentCollector) { IsLocationChange = isLocationChange });

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lets a move release the semaphore part-way through while still disposing it at the end
        /// of the using block.
        /// </summary>
        private sealed class NavLock(IDisposable navLock) : IDisposable
        {
            public void Dispose()
            {
                navLock?.Dispose();
            }

            public void Unlock()
            {
                navLock.Dispose();
            }
        }
    }
}

/*
 * Moves through plot positions by a NavigationPattern and NavigationOrder, tracking observers,
 * directions and the current collector piece. The move methods return ValueTask, and the next,
 * previous and collector piece moves give a bool result. PeekNext and PeekNextCollectorPiece
 * return synchronously, and GetNextList and GetPreviousList return a requested number of positions
 * from a start plot. PlotChanged, CurrentCollectorPieceChanged, RowCompleted and
 * NavigationPathCompleted report movement, and the navigator is disposable.
 */
using ELBELIA.Alta.Map;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Navigation;

public interface INavigator : IDisposable
{
    ICollectorPiece CurrentCollectorPiece { get; }

    int CurrentObserver { get; }

    PlotPosition CurrentObserverPlot { get; }

    NavigationOrder NavigationOrder { get; }

    int NumberOfObservers { get; }

    NavigationPattern Pattern { get; }

    PlotPosition CurrentPrimaryObserverPlot { get; }

    NavigationDirection CurrentSecondaryDirection { get; }

    NavigationDirection StartingPrimaryDirection { get; }

    NavigationDirection StartingSecondaryDirection { get; }

    NavigationDirection CurrentPrimaryDirection { get; }

    event EventHandler<CurrentCollectorPieceChangedEventArgs>? CurrentCollectorPieceChanged;

    IList<PlotPosition> GetNextList(PlotPosition startingPlot, int numberOfItems);

    PlotPosition GetPlotForObserver(int observer);

    IList<PlotPosition> GetPreviousList(PlotPosition startingPlot, int numberOfItems);

    ValueTask<bool> MoveCollectorPieceNext();

    ValueTask MoveToAnyLocation(PlotPosition position, bool resetObserver = false);

    ValueTask<bool> MoveToNextLocation();

    ValueTask<bool> MoveToPreviousLocation();

    event EventHandler<AsyncEventArgs>? NavigationPathCompleted;

    PlotPosition PeekNext();

    ICollectorPiece PeekNextCollectorPiece();

    event EventHandler<PlotChangedEventArgs>? PlotChanged;

    event EventHandler<AsyncEventArgs>? RowCompleted;
}

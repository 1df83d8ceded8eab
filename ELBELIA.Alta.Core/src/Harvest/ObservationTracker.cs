using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Harvest;
/// <summary>
/// Implements the <see cref="IObservationTracker"/> interface to keep track of the plot positions being observed during a combine harvest.
/// </summary>
public class ObservationTracker : IObservationTracker
{
    /// <summary>
    /// Stores the instance of the <see cref="INavigator"/>.
    /// </summary>
    private INavigator _navigator;

    /// <summary>
    /// Stores the instance of the <see cref="INavigatorManager"/>.
    /// </summary>
    private readonly INavigatorManager _navigatorManager;

    /// <summary>
    /// Stores the <see cref="IMapStorageAccess"/> instance.
    /// </summary>
    private readonly IMapStorageAccess _storageAccess;

    /// <summary>
    /// Stores the instance of the tracked positions.
    /// </summary>
    private List<PlotPosition> _positions;

    /// <summary>
    /// Initializes a new instance of the <see cref="ObservationTracker"/> class.
    /// </summary>
    /// <param name="navigatorManager">The navigator managert to use.</param>
    /// <param name="storageAccess">The storage access.</param>
    public ObservationTracker(INavigatorManager navigatorManager, IMapStorageAccess storageAccess)
    {
        _navigatorManager = navigatorManager ?? throw new ArgumentNullException(nameof(navigatorManager));
        _storageAccess = storageAccess;
        _navigator = _navigatorManager.Navigator;

        _navigatorManager.NavigatorChanged += WhenNavigatorChanges;
        // The handler is moved to the new navigator whenever NavigatorChanged fires.
        _navigator.CurrentCollectorPieceChanged += WhenCollectorPieceChanges;

        _positions = new List<PlotPosition>();
    }

    /// <summary>
    /// Pops the post harvest position from the collection.
    /// </summary>
    /// <returns>The positions of the observers.</returns>
    public IList<PlotPosition> PopPostHarvestPositions()
    {
        // An empty list is refilled for the next call, but this call returns nothing.
        if (_positions == null || _positions.Count == 0)
        {
            FetchNext();
            return new List<PlotPosition>();
        }

        // The list is topped up before taking positions, so at least NumberOfObservers upcoming
        // positions are queued when the navigator supplies them.
        FetchNext();

        // The first NumberOfObservers entries are the ones being popped, so with 3 observers and
        // positions [A,B,C,D,E,F] this returns [A,B,C] and leaves [D,E,F].
        var returning = _positions.Take(_navigator.NumberOfObservers).ToList();

        // Remove the post harvest positions from the list.
        foreach (var position in returning)
        {
            // Remove deletes the first equal entry, so a duplicate position further back would
            // stay in the list.
            _positions.Remove(position);
        }

        return returning;
    }

    /// <summary>
    /// GEts the pre harvest positions from the collection.
    /// </summary>
    /// <returns>The positions of the observers before null.</returns>
    public IList<PlotPosition> GetPreHarvestPositions()
    {
        // Peeks at the same leading entries that PopPostHarvestPositions would return, without
        // changing the list.
        return _positions == null || _positions.Count == 0 ? new List<PlotPosition>() : _positions.Take(_navigator.NumberOfObservers).ToList();
    }

    /// <summary>
    /// Resets the position tracking list.
    /// </summary>
    public void Reset()
    {
        _positions.Clear();
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Clears our memory.
    /// </summary>
    /// <param name="disposing">If we should dispose.</param>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _navigatorManager.NavigatorChanged -= WhenNavigatorChanges;
            // Unsubscribes from the current navigator, if any.
            _navigator?.CurrentCollectorPieceChanged -= WhenCollectorPieceChanges;
            _positions.Clear();
        }
    }

    /// <summary>
    /// Fetches either the current or the current + next time.
    /// </summary>
    private void FetchNext()
    {
        if (_positions.Count == 0)
        {
            // Starting from empty, the current observer plot plus the next NumberOfObservers - 1
            // plots makes exactly one group of NumberOfObservers.
            _positions = GetNextNavigatorPositionsFromCurrentObserverPlot();
        }
        else
        {
            // Otherwise the next group continues from the last queued position, so positions are
            // not repeated.
            var nextPositions = GetNextNavigatorPositionsFromLastPlotPositions();
            _positions.AddRange(nextPositions);
        }
    }

    /// <summary>
    /// Gets the next navigator positions added to the current observer plot.
    /// </summary>
    /// <returns>The next set of plot positions to be observed.</returns>
    private List<PlotPosition> GetNextNavigatorPositionsFromCurrentObserverPlot()
    {
        var returning = new List<PlotPosition> { _navigator.CurrentObserverPlot };
        var positions = _navigator.GetNextList(_navigator.CurrentObserverPlot, _navigator.NumberOfObservers - 1);

        foreach (var position in positions)
        {
            returning.Add(position);
        }

        return returning;
    }

    /// <summary>
    /// Gets the next navigator positions from the last plot positions.
    /// </summary>
    /// <returns>The next set of plot positions to be observed.</returns>
    private List<PlotPosition> GetNextNavigatorPositionsFromLastPlotPositions()
    {
        var returning = new List<PlotPosition>();
        var positions = _navigator.GetNextList(_positions[_positions.Count - 1], _navigator.NumberOfObservers);

        foreach (var position in positions)
        {
            returning.Add(position);
        }

        return returning;
    }

    /// <summary>
    /// If the corresponding value changes, make sure we refresh our list.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event information.</param>
    private async void WhenCollectorPieceChanges(object sender, CurrentCollectorPieceChangedEventArgs e)
    {
        // Only location changes can invalidate the queued positions.
        if (!e.IsLocationChange)
        {
            return;
        }

        await e.HandleAsync(async () =>
        {
            var randomNavigationMode = await ReservedSettings.IsRandomNavigationEnabled(_storageAccess);
            if (randomNavigationMode)
            {
                // In random navigation the plot order is not sequential, so the queued positions
                // are dropped and rebuilt on the next fetch.
                _positions.Clear();
            }
        });
    }

    /// <summary>
    /// When the navigator is changed.
    /// </summary>
    /// <param name="sender">The instance of the sender.</param>
    /// <param name="e">The async event arguments.</param>
    private void WhenNavigatorChanges(object sender, EventArgs e)
    {
        _navigator?.CurrentCollectorPieceChanged -= WhenCollectorPieceChanges;
        _navigator = _navigatorManager.Navigator;
        _navigator?.CurrentCollectorPieceChanged += WhenCollectorPieceChanges;

        // A different navigator means a different plot order, so every queued position is
        // discarded.
        _positions.Clear();
    }
}

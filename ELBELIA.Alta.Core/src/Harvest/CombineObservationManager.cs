using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;

namespace ELBELIA.Alta.Harvest;

/// <summary>
/// An implementation of the combine observation manager. Handles the combine observation workflow.
/// </summary>
[Injectable<ICombineObservationManager>(InjectAs.Singleton)]
public class CombineObservationManager : ICombineObservationManager
{
    /// <summary>
    /// Stores the instance of the navigator manager.
    /// </summary>
    private readonly INavigatorManager _navigatorManager;

    /// <summary>
    /// Stores the instance of the database.
    /// </summary>
    private readonly IMapStorageAccess _storage;

    /// <summary>
    /// Stores the instance of the tracking object for observation positions.
    /// </summary>
    private IObservationTracker _observationTracker;

    /// <summary>
    /// Initializes a new instance of the <see cref="CombineObservationManager"/> class.
    /// </summary>
    /// <param name="storage">The storage access.</param>
    /// <param name="navigatorManager">The navigator manager.</param>
    public CombineObservationManager(IMapStorageAccess storage, INavigatorManager navigatorManager)
    {
        _storage = storage;
        _navigatorManager = navigatorManager;
        // New managers start with the automatic observation popup turned on.
        IsAutomaticObservationPopupEnabled = true;
    }

    /// <inheritdoc />
    public bool IsAutomaticObservationPopupEnabled { get; set; }

    /// <inheritdoc />
    public IObservationTracker ObservationTracker
    {
        get
        {
            // The tracker is created lazily on first read, so a value assigned through the setter
            // before then is used instead and no default is built.
            return _observationTracker ??= new ObservationTracker(_navigatorManager, _storage);
        }
        set
        {
            // Assigning null makes the next read create a fresh default tracker.
            _observationTracker = value;
        }
    }

    /// <inheritdoc />
    public ICombineObservationButton CombineObservationButton { get; set; }
}

/*
 * Bundles one map project's storage for its consumers: the raw storage, a caching wrapper over it,
 * a converter between physical and display plot positions, the project context and a data
 * extractor. Instances are built through Create, which loads the map info and optional sub-map
 * info, then runs Initialize so the extractor's caches are filled before use. Every public event
 * forwards subscriptions straight to the underlying storage. Disposal happens once, either on a
 * direct call or when the storage reports its own disposal.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Storage.Map;

public class MapInfoUpdatedEventArgs : AsyncEventArgs
{
    public MapInfoUpdatedEventArgs(MapInfo mapInfo)
    {
        MapInfo = mapInfo;
    }

    public MapInfo MapInfo { get; }
}

public class MapStorageAccess : IMapStorageAccess, IDisposable
{
    /// <summary>
    /// Outside derived classes, the protected constructor leaves Create as the way to build an
    /// instance. The extractor is built last because its constructor subscribes to this object's
    /// identifier and trait events, which pass through to Storage. Its caches stay empty until
    /// Initialize runs.
    /// </summary>
    protected MapStorageAccess(IGeoMapStorage storage, SystemMapInfo systemMapInfo, MapInfo mapInfo,
        SubMapInfo subMapInfo)
    {
        ArgumentNullException.ThrowIfNull(mapInfo);

        Storage = storage ?? throw new ArgumentNullException(nameof(storage));
        MapContext = new MapProjectContext(systemMapInfo, mapInfo, subMapInfo);
        storage.Disposed += WhenStorageDisposes;

        CachedStorage = new CachedMapStorage(storage);
        PlotDisplayConverter = new PhysicalToDisplayConverter(mapInfo, subMapInfo);
        _extractor = new MapDataExtractor(this);
    }

    /// <summary>
    /// Comparing with 1 and writing 1 reads the flag atomically without ever changing it.
    /// </summary>
    public bool IsDisposed => Interlocked.CompareExchange(ref _disposed, 1, 1) != 0;

    public MapProjectIdentifier MapProjectIdentifier => Storage.MapProjectIdentifier;

    public void Dispose()
    {
        // Atomically moves the flag from 0 to 1, so only the first caller goes on to detach the
        // extractor and this object's storage handler. The storage itself is not disposed here.
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
            return; // only dispose once.

        _extractor.Dispose();
        Storage.Disposed -= WhenStorageDisposes;
    }

    /// <summary>
    /// Subscribers are added to the storage's own event, so they hear about storage disposal, not
    /// about a Dispose call on this object.
    /// </summary>
    public event EventHandler Disposed
    {
        add => Storage.Disposed += value;
        remove => Storage.Disposed -= value;
    }

    public event EventHandler<PlotDataChangedEventArgs<IdentifierDataKey>> IdentifierDataChanged
    {
        add => Storage.IdentifierDataChanged += value;
        remove => Storage.IdentifierDataChanged -= value;
    }

    public event EventHandler<IdentifierDeletedEventArgs> IdentifierDeleted
    {
        add => Storage.IdentifierDeleted += value;
        remove => Storage.IdentifierDeleted -= value;
    }

    public event EventHandler<IdentifierSavedEventArgs> IdentifierSaved
    {
        add => Storage.IdentifierSaved += value;
        remove => Storage.IdentifierSaved -= value;
    }

    public event EventHandler<MapInfoUpdatedEventArgs> MapInfoUpdated
    {
        add => Storage.MapInfoUpdated += value;
        remove => Storage.MapInfoUpdated -= value;
    }

    public event EventHandler<PlotDeletedEventArgs> PlotDeleted
    {
        add => Storage.PlotDeleted += value;
        remove => Storage.PlotDeleted -= value;
    }
    
    public event EventHandler<PlotSavedEventArgs> PlotSaved
    {
        add => Storage.PlotSaved += value;
        remove => Storage.PlotSaved -= value;
    }
    
    public event EventHandler<QuickNoteChangedEventArgs> QuickNoteChanged
    {
        add => Storage.QuickNoteChanged += value;
        remove => Storage.QuickNoteChanged -= value;
    }

    public event EventHandler<SettingChangedEventArgs> SettingChanged
    {
        add => Storage.SettingChanged += value;
        remove => Storage.SettingChanged -= value;
    }
    
    public event EventHandler<TemplateChangedEventArgs> TemplateChanged
    {
        add => Storage.TemplateChanged += value;
        remove => Storage.TemplateChanged -= value;
    }

    public event EventHandler<PlotDataChangedEventArgs<TraitDataKey>> TraitDataChanged
    {
        add => Storage.TraitDataChanged += value;
        remove => Storage.TraitDataChanged -= value;
    }

    public event EventHandler<TraitDeletedEventArgs> TraitDeleted
    {
        add => Storage.TraitDeleted += value;
        remove => Storage.TraitDeleted -= value;
    }

    public event EventHandler<TraitSavedEventArgs> TraitSaved
    {
        add => Storage.TraitSaved += value;
        remove => Storage.TraitSaved -= value;
    }

    public event EventHandler<SequenceNumberChangedEventArgs> SequenceNumberChanged
    {
        add => Storage.SequenceNumberChanged += value;
        remove => Storage.SequenceNumberChanged -= value;
    }
    
    /// <summary>
    /// True until this object is disposed.
    /// </summary>
    public bool IsLoaded => !IsDisposed;

    public IGeoMapStorage CachedStorage { get; }

    public IMapDataExtractor DataExtractor => _extractor;
    public MapProjectContext MapContext { get; }

    /// <summary>
    /// The private setter lets Initialize replace the converter built in the constructor.
    /// </summary>
    public PhysicalToDisplayConverter PlotDisplayConverter { get; private set; }

    public IGeoMapStorage Storage { get; }

    /// <summary>
    /// Sub-map info is loaded only when the identifier is not None; otherwise null goes to the
    /// constructor and the converter.
    /// </summary>
    public static async Task<MapStorageAccess> Create(IGeoMapStorage storage, SystemMapInfo systemMapInfo,
        SubMapIdentifier subMapIdentifier)
    {
        var mapInfo = await storage.GetMapInfo().ConfigureAwait(false);
        SubMapInfo subMapInfo = null;

        if (!subMapIdentifier.IsNone)
            subMapInfo = await storage.GetSubMapInfo(subMapIdentifier).ConfigureAwait(false);

        var access = new MapStorageAccess(storage, systemMapInfo, mapInfo, subMapInfo);
        await access.Initialize(mapInfo, subMapInfo).ConfigureAwait(false);
        return access;
    }

    /// <summary>
    /// Rebuilds the converter and refills the extractor caches, and can run again to refresh both.
    /// </summary>
    internal async Task Initialize(MapInfo mapInfo, SubMapInfo subMapInfo)
    {
        PlotDisplayConverter = new PhysicalToDisplayConverter(mapInfo, subMapInfo);
        await _extractor.ResetCaches().ConfigureAwait(false);
    }

    /// <summary>
    /// When the storage disposes, this object disposes too, which also removes this handler.
    /// </summary>
    private void WhenStorageDisposes(object sender, EventArgs e)
    {
        Dispose();
    }
    
    private readonly MapDataExtractor _extractor;
    /// <summary>
    /// 0 while live and 1 once disposed, read and written only through Interlocked.
    /// </summary>
    private int _disposed;
}

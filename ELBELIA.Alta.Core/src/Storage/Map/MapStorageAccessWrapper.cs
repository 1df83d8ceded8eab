/*
 * Presents one stable IMapStorageAccess whose underlying map access can be swapped while the
 * program runs. LoadMapAccess installs an inner instance: it moves the wrapper's handlers from the
 * old instance to the new one and disposes the old one. Every property reads through to whichever
 * inner instance is current. Every inner event is re-raised from the wrapper with the wrapper as
 * sender, so consumers subscribe once and keep receiving events across swaps. While nothing is
 * loaded, the properties give null or false.
 */
namespace ELBELIA.Alta.Storage.Map;

using AsyncAwaitBestPractices;
using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Devices;
using System;

public class MapStorageAccessWrapper : IMapStorageAccess
{
    #region Fields

    /// <summary>
    /// Holds the wrapper's own subscribers through weak references, so a listener attached here is
    /// not kept alive only because the wrapper is. Handlers are filed under the event's name, taken
    /// from the accessor that added them, so each RaiseEvent call must pass the matching nameof.
    /// </summary>
    private readonly WeakEventManager _eventManager = new WeakEventManager();
    /// <summary>
    /// The current inner access, or null when none is loaded. The wrapper owns it, so replacing or
    /// clearing it disposes the previous instance.
    /// </summary>
    private IMapStorageAccess? _access = null;

    #endregion

    #region Public Methods

    /// <summary>
    /// Detaches from the inner access, disposes it and leaves the wrapper empty, so later property
    /// reads return null or false. The handlers come off before the inner Dispose runs, so the
    /// wrapper's own Disposed event is not raised here even if the inner reports its disposal.
    /// Calling this again, or with nothing loaded, does nothing.
    /// </summary>
    public void Dispose()
    {
        if( _access is not null )
        {
            _access.Disposed -= this.WhenDisposed;
            _access.IdentifierDataChanged -= this.WhenIdentifierDataChanged;
            _access.IdentifierDeleted -= this.WhenIdentifierDeleted;
            _access.IdentifierSaved -= this.WhenIdentifierSaved;
            _access.MapInfoUpdated -= this.WhenMapInfoUpdated;
            _access.PlotDeleted -= this.WhenPlotDeleted;
            _access.PlotSaved -= this.WhenPlotSaved;
            _access.QuickNoteChanged -= this.WhenQuickNoteChanged;
            _access.SettingChanged -= this.WhenSettingChanged;
            _access.TemplateChanged -= this.WhenTemplateChanged;
            _access.TraitDataChanged -= this.WhenTraitDataChanged;
            _access.TraitDeleted -= this.WhenTraitDeleted;
            _access.TraitSaved -= this.WhenTraitSaved;
            _access.SequenceNumberChanged -= this.WhenSequenceNumberChanged;
            _access.Dispose();
            _access = null;
        }
    }

    /// <summary>
    /// Swaps in a new inner access, or clears it when given null. The wrapper's subscribers stay as
    /// they are and only the wrapper's link to the inner changes, so they start getting the new
    /// instance's events without subscribing again.
    /// </summary>
    public void LoadMapAccess( IMapStorageAccess? mapStorageAccess )
    {
        // Passing the instance already loaded returns early. Without this check the method would
        // dispose that instance and then attach to it again.
        if( ReferenceEquals( _access, mapStorageAccess ) )
            return;

        if( _access is not null )
        {
            // Handlers come off before the old instance is disposed. Anything it raises while
            // disposing, such as Disposed, then cannot reach WhenDisposed and re-enter this method
            // in the middle of a swap. This list, the one in Dispose and the attach list below
            // must all name the same events.
            _access.Disposed -= this.WhenDisposed;
            _access.IdentifierDataChanged -= this.WhenIdentifierDataChanged;
            _access.IdentifierDeleted -= this.WhenIdentifierDeleted;
            _access.IdentifierSaved -= this.WhenIdentifierSaved;
            _access.MapInfoUpdated -= this.WhenMapInfoUpdated;
            _access.PlotDeleted -= this.WhenPlotDeleted;
            _access.PlotSaved -= this.WhenPlotSaved;
            _access.QuickNoteChanged -= this.WhenQuickNoteChanged;
            _access.SettingChanged -= this.WhenSettingChanged;
            _access.TemplateChanged -= this.WhenTemplateChanged;
            _access.TraitDataChanged -= this.WhenTraitDataChanged;
            _access.TraitDeleted -= this.WhenTraitDeleted;
            _access.TraitSaved -= this.WhenTraitSaved;
            _access.SequenceNumberChanged -= this.WhenSequenceNumberChanged;
            _access.Dispose();
        }

        _access = mapStorageAccess;

        // A null argument stops here and leaves the wrapper empty, with no handlers attached
        // anywhere.
        if( _access is not null )
        {
            _access.Disposed += this.WhenDisposed;
            _access.IdentifierDataChanged += this.WhenIdentifierDataChanged;
            _access.IdentifierDeleted += this.WhenIdentifierDeleted;
            _access.IdentifierSaved += this.WhenIdentifierSaved;
            _access.MapInfoUpdated += this.WhenMapInfoUpdated;
            _access.PlotDeleted += this.WhenPlotDeleted;
            _access.PlotSaved += this.WhenPlotSaved;
            _access.QuickNoteChanged += this.WhenQuickNoteChanged;
            _access.SettingChanged += this.WhenSettingChanged;
            _access.TemplateChanged += this.WhenTemplateChanged;
            _access.TraitDataChanged += this.WhenTraitDataChanged;
            _access.TraitDeleted += this.WhenTraitDeleted;
            _access.TraitSaved += this.WhenTraitSaved;
            _access.SequenceNumberChanged += this.WhenSequenceNumberChanged;
        }
    }

    public event EventHandler Disposed
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<PlotDataChangedEventArgs<IdentifierDataKey>> IdentifierDataChanged
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<IdentifierDeletedEventArgs> IdentifierDeleted
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<IdentifierSavedEventArgs> IdentifierSaved
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<MapInfoUpdatedEventArgs> MapInfoUpdated
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<PlotDeletedEventArgs> PlotDeleted
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<PlotSavedEventArgs> PlotSaved
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<QuickNoteChangedEventArgs> QuickNoteChanged
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<SettingChangedEventArgs> SettingChanged
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<TemplateChangedEventArgs> TemplateChanged
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<PlotDataChangedEventArgs<TraitDataKey>> TraitDataChanged
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<TraitDeletedEventArgs> TraitDeleted
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<TraitSavedEventArgs> TraitSaved
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    public event EventHandler<SequenceNumberChangedEventArgs> SequenceNumberChanged
    {
        add => _eventManager.AddEventHandler( value );
        remove => _eventManager.RemoveEventHandler( value );
    }

    #endregion

    #region Properties

    /// <summary>
    /// Each pass-through property returns null, or false for IsLoaded, while no inner access is
    /// loaded.
    /// </summary>
    public IGeoMapStorage? CachedStorage => _access?.CachedStorage;

    public IMapDataExtractor? DataExtractor => _access?.DataExtractor;

    public bool IsLoaded => _access?.IsLoaded ?? false;

    public MapProjectContext? MapContext => _access?.MapContext;

    public PhysicalToDisplayConverter? PlotDisplayConverter => _access?.PlotDisplayConverter;

    public IGeoMapStorage? Storage => _access?.Storage;

    #endregion

    #region Private Methods

    /// <summary>
    /// Runs when the inner access reports its own disposal. Clearing it first means IsLoaded is
    /// already false, and the pass-through properties already return null, by the time the
    /// wrapper's Disposed subscribers run. Those subscribers see the wrapper as sender, not the
    /// inner instance.
    /// </summary>
    private void WhenDisposed( object? sender, EventArgs e )
    {
        LoadMapAccess( null );
        _eventManager.RaiseEvent( this, e, nameof( Disposed ) );
    }

    /// <summary>
    /// Each forwarder below passes the inner event's args object on as it is; only the sender
    /// changes to the wrapper.
    /// </summary>
    private void WhenIdentifierDataChanged( object? sender, PlotDataChangedEventArgs<IdentifierDataKey> e )
    {
        _eventManager.RaiseEvent( this, e, nameof( IdentifierDataChanged ) );
    }

    private void WhenIdentifierDeleted( object? sender, IdentifierDeletedEventArgs e )
    {
        _eventManager.RaiseEvent( this, e, nameof( IdentifierDeleted ) );
    }

    private void WhenIdentifierSaved( object? sender, IdentifierSavedEventArgs e )
    {
        _eventManager.RaiseEvent( this, e, nameof( IdentifierSaved ) );
    }

    private void WhenMapInfoUpdated( object? sender, MapInfoUpdatedEventArgs e )
    {
        _eventManager.RaiseEvent( this, e, nameof( MapInfoUpdated ) );
    }

    private void WhenPlotDeleted( object? sender, PlotDeletedEventArgs e )
    {
        _eventManager.RaiseEvent( this, e, nameof( PlotDeleted ) );
    }

    private void WhenPlotSaved( object? sender, PlotSavedEventArgs e )
    {
        _eventManager.RaiseEvent( this, e, nameof( PlotSaved ) );
    }

    private void WhenQuickNoteChanged( object? sender, QuickNoteChangedEventArgs e )
    {
        _eventManager.RaiseEvent( this, e, nameof( QuickNoteChanged ) );
    }

    private void WhenSettingChanged( object? sender, SettingChangedEventArgs e )
    {
        _eventManager.RaiseEvent( this, e, nameof( SettingChanged ) );
    }

    private void WhenTemplateChanged( object? sender, TemplateChangedEventArgs e )
    {
        _eventManager.RaiseEvent( this, e, nameof( TemplateChanged ) );
    }

    private void WhenTraitDataChanged( object? sender, PlotDataChangedEventArgs<TraitDataKey> e )
    {
        _eventManager.RaiseEvent( this, e, nameof( TraitDataChanged ) );
    }

    private void WhenTraitDeleted( object? sender, TraitDeletedEventArgs e )
    {
        _eventManager.RaiseEvent( this, e, nameof( TraitDeleted ) );
    }

    private void WhenTraitSaved( object? sender, TraitSavedEventArgs e )
    {
        _eventManager.RaiseEvent( this, e, nameof( TraitSaved ) );
    }

    private void WhenSequenceNumberChanged( object? sender, SequenceNumberChangedEventArgs e )
    {
        _eventManager.RaiseEvent( this, e, nameof( SequenceNumberChanged ) );
    }

    #endregion
}

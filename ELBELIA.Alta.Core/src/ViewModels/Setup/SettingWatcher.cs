using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Setup;

/// <summary>
/// Watches one or more children of a <see cref="IPersistableSetupItem"/> to determine whether or not the collection
/// contains dirty or invalid children.
/// </summary>
public class SettingWatcher : IPersistableSetupList, IParentedSettingPanelItem
{
    /// <summary>
    /// Duplicates are never added, so Count == 1 right after an add means the list has just gone
    /// from clean to dirty.
    /// </summary>
    private readonly IList<IPersistableSetupItem> _dirtySettings = new List<IPersistableSetupItem>();
    private readonly IPersistableSetupList _delegator;
    private readonly IList<IPersistableSetupItem> _invalidSettings = new List<IPersistableSetupItem>();
    private int _disposed;
    private Action<SettingWatcher>? _onDirtyAction;
    private Action<SettingWatcher>? _onInvalidAction;
    private IList<IPersistableSetupItem>? _validChildren;

    /// <summary>
    /// Creates a new instance of <see cref="SettingWatcher"/> without a delegator.
    /// </summary>
    public SettingWatcher()
    {
    }

    /// <summary>
    /// Creates a new instance of <see cref="SettingWatcher"/> with a specified delegator.
    /// </summary>
    public SettingWatcher(IPersistableSetupList delegator)
        : this(delegator, null, null)
    {
    }

    /// <summary>
    /// Creates a new instance of <see cref="SettingWatcher"/> with a specified delegator and action notifications.
    /// </summary>
    public SettingWatcher(IPersistableSetupList delegator, Action<SettingWatcher>? onDirtyAction,
        Action<SettingWatcher>? onInvalidAction)
    {
        _delegator = delegator;
        _onDirtyAction = onDirtyAction;
        _onInvalidAction = onInvalidAction;
    }

    /// <summary>
    /// Gets a read only collection of the dirty children.
    /// </summary>
    public IReadOnlyCollection<IPersistableSetupItem> DirtyChildren => new ReadOnlyCollection<IPersistableSetupItem>(_dirtySettings);

    /// <summary>
    /// Gets a read only collection of the invalid children.
    /// </summary>
    public IReadOnlyCollection<IPersistableSetupItem> InvalidChildren => new ReadOnlyCollection<IPersistableSetupItem>(_invalidSettings);

    /// <summary>
    /// Gets and sets the valid children.
    ///
    /// If not set, children cannot be added to <see cref="DirtyChildren"/> or <see cref="InvalidChildren"/>.
    /// </summary>
    /// <remarks>
    /// Setting valid children resets the dirty and children and fires off an event change notification.
    /// </remarks>
    public IList<IPersistableSetupItem>? ValidChildren
    {
        get => _validChildren;
        set
        {
            _validChildren = value;

            _dirtySettings.Clear();
            _invalidSettings.Clear();

            // Does not check for null, so assigning null throws here after both lists have been
            // cleared.
            _validChildren.Where(item => item.IsDirty).ForEach(AddDirtyChild);
            _validChildren.Where(item => item.IsInvalid).ForEach(AddInvalidChild);

            NotifyDirtyChanged();
            NotifyInvalidChanged();
        }
    }

    /// <summary>
    /// Gets the settings tree parent.
    /// </summary>
    public IPersistableSetupList? Parent => _delegator?.Parent;

    ISettingPanelItem? IParentedSettingPanelItem.Parent => Parent as ISettingPanelItem;

    /// <summary>
    /// Gets whether or not any children are dirty.
    /// </summary>
    public bool IsDirty => _dirtySettings.Count > 0;

    /// <summary>
    /// Gets whether or not any children are invalid.
    /// </summary>
    public bool IsInvalid => _invalidSettings.Count > 0;

    /// <summary>
    /// Saves all dirty children.
    /// </summary>
    /// <remarks>
    /// Calls <see cref="IPersistableSetupItem.Save"/> for each dirty child.
    /// </remarks>
    public async Task Save()
    {
        // A copy is iterated because saving a child can call RemoveDirtyChild and change
        // _dirtySettings.
        var dirtyChildren = new List<IPersistableSetupItem>(DirtyChildren);
        await dirtyChildren.ForEachAsync(async persistable =>
        {
            await persistable.Save();
        });
    }

    /// <summary>
    /// Undoes all invalid and dirty children.
    /// </summary>
    public void Undo()
    {
        // Copies for the same reason: an undo can remove the child from these lists during the
        // loop.
        var invalidChildren = new List<IPersistableSetupItem>(InvalidChildren);
        foreach (var child in invalidChildren)
        {
            child.Undo();
        }

        var dirtyChildren = new List<IPersistableSetupItem>(DirtyChildren);
        foreach (var child in dirtyChildren)
        {
            child.Undo();
        }
    }

    /// <summary>
    /// Register a child as dirty.
    /// </summary>
    public void AddDirtyChild(IPersistableSetupItem child)
    {
        ValidateChild(child);
        if (!_dirtySettings.Contains(child))
        {
            _dirtySettings.Add(child);
            // Notifies only on the first dirty child, not on every later one.
            if (IsDirty && _dirtySettings.Count == 1) NotifyDirtyChanged();
        }
        // Propagates even when the child was already listed, so the parent chain is always
        // re-marked with the delegator.
        Parent?.AddDirtyChild(_delegator);
    }

    /// <summary>
    /// Register a child as invalid.
    /// </summary>
    public void AddInvalidChild(IPersistableSetupItem child)
    {
        ValidateChild(child);
        if (!_invalidSettings.Contains(child))
        {
            _invalidSettings.Add(child);
            if (IsInvalid && _invalidSettings.Count == 1) NotifyInvalidChanged();
        }
        Parent?.AddInvalidChild(_delegator);
    }

    /// <summary>
    /// Remove a dirty child.
    /// </summary>
    public void RemoveDirtyChild(IPersistableSetupItem child)
    {
        var result = _dirtySettings.Remove(child);

        // Notifies and clears the parent only when the last dirty child is removed. Removing an
        // unknown child does nothing.
        if (result && !IsDirty)
        {
            NotifyDirtyChanged();
            Parent?.RemoveDirtyChild(_delegator);
        }
    }

    /// <summary>
    /// Remove an invalid child.
    /// </summary>
    public void RemoveInvalidChild(IPersistableSetupItem child)
    {
        var result = _invalidSettings.Remove(child);

        if (result && !IsInvalid)
        {
            NotifyInvalidChanged();
            Parent?.RemoveInvalidChild(_delegator);
        }
    }

    /// <summary>
    /// Disposes the instance and cleans up subscriptions.
    /// </summary>
    public void Dispose()
    {
        // Interlocked.Exchange makes the cleanup run once, even with concurrent or repeated calls.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Gets whether or not the instance has already been disposed.
    /// </summary>
    public bool IsDisposed => Interlocked.CompareExchange(ref _disposed, 1, 1) == 1;


    /// <summary>
    /// Indicates when the instance has been disposed.
    /// </summary>
    public event EventHandler? Disposed;

    /// <summary>
    /// Indicates that a property has changed.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Indicates that the dirty collection has changed.
    /// </summary>
    public event EventHandler? IsDirtyChanged;

    /// <summary>
    /// Indicates that the invalid collection has changed.
    /// </summary>
    public event EventHandler? IsInvalidChanged;

    /// <summary>
    /// Disposes the instance and cleans up subscriptions if any exist.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _onDirtyAction = null;
            _onInvalidAction = null;

            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Fires and calls the <see cref="IsDirtyChanged"/> event as well as the dirty action.
    /// </summary>
    protected void NotifyDirtyChanged()
    {
        _onDirtyAction?.Invoke(this);
        IsDirtyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fires and calls the <see cref="IsInvalidChanged"/> event as well as the invalid action.
    /// </summary>
    protected void NotifyInvalidChanged()
    {
        _onInvalidAction?.Invoke(this);
        IsInvalidChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Called when a property has changed.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Sets a field's member and calls <see cref="PropertyChanged"/> if the value changed.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void ValidateChild(IPersistableSetupItem child)
    {
        // A child must be parented by this watcher or its delegator. When ValidChildren is set, a
        // delegator-parented child must also be in that list.
        var invalid = child.Parent != this && child.Parent != _delegator;
        if (ValidChildren is not null && !invalid
            && child.Parent != this
            && !ValidChildren.Contains(child))
        {
            invalid = true;
        }
        if (invalid)
        {
            throw new InvalidOperationException($"{child} is not a child of this persistable setup list ({nameof(SettingWatcher)})");
        }
    }
}

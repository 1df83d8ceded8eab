/*
 * Routes change notifications for UintaObject instances through a weak event manager. Each
 * subscription is keyed by a per-object id from ObjectIDGenerator, turned into a string. Add,
 * Remove and Invoke must get the same object instance to reach the same handlers, since ids follow
 * object identity, not Id values.
 */
using System;
using System.Runtime.Serialization;
using DorneBex.DataSync.Model.Helpers.WeakEventManager;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.Model.Helpers;

internal class UintaObjectEventManager : IEquatable<UintaObjectEventManager>
{
    private readonly ObjectIDGenerator _sourceIds = new();
    private readonly WeakEventManager.WeakEventManager _weakEventManager = new();

    public int HandlerCount => _weakEventManager.HandlerCount;

    public bool Equals(UintaObjectEventManager? other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Two separate managers count as equal only when neither has any handlers.
        return _weakEventManager.HandlerCount == 0 && other._weakEventManager.HandlerCount == 0;
    }

    public static bool operator ==(UintaObjectEventManager? left, UintaObjectEventManager? right) => Equals(left, right);

    public static bool operator !=(UintaObjectEventManager? left, UintaObjectEventManager? right) => !Equals(left, right);

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((UintaObjectEventManager)obj);
    }

    public override int GetHashCode()
    {
        return (_weakEventManager != null ? _weakEventManager.GetHashCode() : 0);
    }

    public void Add(EventHandler handler, UintaObject source)
    {
        // GetId assigns a new id the first time an instance is seen and returns that same id
        // afterwards.
        var sourceId = _sourceIds.GetId(source, out _);
        _weakEventManager.AddEventHandler(handler, sourceId.ToString());
    }

    public void Remove(EventHandler handler, UintaObject source)
    {
        long sourceId = _sourceIds.GetId(source, out _);
        _weakEventManager.RemoveEventHandler(handler, sourceId.ToString());
    }

    public void Invoke(UintaObject sender)
    {
        // Skips all work when no object has handlers; it does not check this particular sender.
        if (HandlerCount == 0) return;

        long sourceId = _sourceIds.GetId(sender, out bool firstTime);
        sender.Storage?.Logger.LogDebug($"Notifying {sender.EntityType} {sender.Id} updated ({sender.GetHashCode()}) Source ID: {sourceId} firstTime: {firstTime}");
        _weakEventManager.RaiseEvent(sender, EventArgs.Empty, sourceId.ToString());
        // firstTime means no id existed for this sender yet, so nothing can have subscribed under
        // it.
        if (firstTime)
            sender.Storage?.Logger.LogDebug($"Failed to find event to raise {sender.EntityType} {sender.Id} updated ({sender.GetHashCode()}) Source ID: {sourceId} Handlers: {HandlerCount}");
    }

    public void Remove(UintaObject value)
    {
        long sourceId = _sourceIds.GetId(value, out bool _);
        // Drops every handler registered for this object, not just one.
        _weakEventManager.RemoveEventHandler(sourceId.ToString());
    }
}

/*
 * Holds a named set of device properties whose list is kept sorted by
 * DeviceProperty.SortDeviceProperties after every change. The list is an immutable snapshot that
 * is swapped atomically. Readers of Properties therefore never see a half-updated list, and
 * concurrent add and remove calls don't lose each other's changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace ELBELIA.Devices.DeviceProperties;

public class DevicePropertyGroup<T>
        where T : IDeviceProperty
{
    public DevicePropertyGroup(string groupName, string groupDisplayName, params T[] properties)
        : this(groupName, groupDisplayName, 0, properties)
    {
    }

    public DevicePropertyGroup(string groupName, string groupDisplayName, int sortOrder, params T[] properties)
    {
        _properties = ImmutableList<T>.Empty;

        if (properties == null)
        {
            throw new ArgumentNullException(nameof(properties));
        }

        // Duplicates passed to the constructor are kept; only AddProperty filters them out.
        _properties = _properties.AddRange(properties).Sort(DeviceProperty.SortDeviceProperties<T>);

        GroupName = groupName;
        GroupDisplayName = groupDisplayName;
        SortOrder = sortOrder;
    }

    public DevicePropertyGroup(DevicePropertyGroup<T> propertyGroup)
    {
        _properties = ImmutableList<T>.Empty;

        // The copy holds the same elements as the source group; the elements themselves are not
        // cloned.
        _properties = _properties.AddRange(propertyGroup.Properties).Sort(DeviceProperty.SortDeviceProperties<T>);
        GroupName = propertyGroup.GroupName;
        GroupDisplayName = propertyGroup.GroupDisplayName;
        SortOrder = propertyGroup.SortOrder;
    }

    public string GroupDisplayName { get; set; }

    public string GroupName { get; set; }

    public IReadOnlyList<T> Properties => _properties;

    public int SortOrder { get; }
    
    private ImmutableList<T> _properties;

    public void AddProperty(T property)
    {
        // Under contention ImmutableInterlocked.Update may run the lambda several times until its
        // compare-and-swap succeeds, so the lambda must stay free of side effects. An item that is
        // already present leaves the list unchanged.
        ImmutableInterlocked.Update(ref _properties, l => !l.Contains(property) ? l.Add(property).Sort(DeviceProperty.SortDeviceProperties<T>) : l);
    }

    public void RemoveProperty(T property)
    {
        ImmutableInterlocked.Update(ref _properties, l =>
        {
            return l.Remove(property);
        });
    }
}

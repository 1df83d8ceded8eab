/*
 * Holds one category of device property groups, kept ordered by SortOrder, and orders categories
 * among themselves by SortOrder. The group list is an immutable list that is swapped atomically on
 * each change, so readers get a stable snapshot even while other threads add or remove groups.
 */
namespace ELBELIA.Devices.DeviceProperties;

using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;

public class CategorizedPropertyContainer<T> : IComparable<CategorizedPropertyContainer<T>> where T : IDeviceProperty
{
    private ImmutableList<DevicePropertyGroup<T>> _propertyGroups = ImmutableList<DevicePropertyGroup<T>>.Empty;

    public CategorizedPropertyContainer(string categoryName, string categoryDisplayName, int sortOrder)
    {
        CategoryName = categoryName;
        CategoryDisplayName = categoryDisplayName;
        SortOrder = sortOrder;
    }

    public CategorizedPropertyContainer(CategorizedPropertyContainer<T> categorizedPropertyContainer)
    {
        CategoryName = categorizedPropertyContainer.CategoryName;
        CategoryDisplayName = categorizedPropertyContainer.CategoryDisplayName;
        SortOrder = categorizedPropertyContainer.SortOrder;

        // The copy holds the same group instances as the source, not copies of them.
        _propertyGroups = _propertyGroups.AddRange(categorizedPropertyContainer.PropertyGroups);
    }

    public string CategoryDisplayName { get; }

    public string CategoryName { get; }

    /// <summary>
    /// Wraps the current snapshot, so groups added later do not appear in a collection already
    /// returned.
    /// </summary>
    public ReadOnlyCollection<DevicePropertyGroup<T>> PropertyGroups => new(_propertyGroups);

    public int SortOrder { get; }

    /// <summary>
    /// A null container sorts first, and containers with equal SortOrder compare as 0.
    /// </summary>
    public int CompareTo(CategorizedPropertyContainer<T> other)
    {
        if (ReferenceEquals(this, other))
        {
            return 0;
        }

        if (other == null)
        {
            return 1;
        }

        return SortOrder.CompareTo(other.SortOrder);
    }

    public void AddGroup(DevicePropertyGroup<T> group)
    {
        // The update delegate may run more than once if another thread swaps the list meanwhile,
        // so it must have no side effects; re-sorting on each add keeps the list ordered.
        ImmutableInterlocked.Update(ref _propertyGroups,
            l => l.Add(group).Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder)));
    }

    public void RemoveGroup(DevicePropertyGroup<T> group)
    {
        ImmutableInterlocked.Update(ref _propertyGroups, l => l.Remove(group));
    }
}

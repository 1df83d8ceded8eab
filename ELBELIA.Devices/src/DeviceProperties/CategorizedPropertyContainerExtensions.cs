/*
 * Merges property containers, either one container into another by group name or whole lists of
 * containers by category name. Groups or categories missing from the target are created from the
 * source's names and sort order. Properties are added only when the target group lacks them, so
 * merging the same source twice adds nothing.
 */
namespace ELBELIA.Devices.DeviceProperties;

using System;
using System.Collections.Generic;
using System.Linq;

public static class CategorizedPropertyContainerExtensions
{
    public static void Combine<T>(this CategorizedPropertyContainer<T> container1,
        CategorizedPropertyContainer<T> container2) where T : IDeviceProperty
    {
        if (container2 == null)
        {
            throw new ArgumentNullException(nameof(container2));
        }

        foreach (DevicePropertyGroup<T> group in container2.PropertyGroups)
        {
            // Groups are matched by GroupName only, and an existing target group keeps its own
            // display name and sort order.
            DevicePropertyGroup<T> g = container1.PropertyGroups.FirstOrDefault(pg => pg.GroupName == group.GroupName);
            if (g == null)
            {
                // A new group is built rather than reusing the source group, so container1 does
                // not share container2's group instance.
                g = new DevicePropertyGroup<T>(group.GroupName, group.GroupDisplayName, group.SortOrder);
                container1.AddGroup(g);
            }

            foreach (T property in group.Properties)
            {
                // Example: target group A holds p1 and source group A holds p1 and p2, so only p2
                // is added.
                if (!g.Properties.Contains(property))
                {
                    g.AddProperty(property);
                }
            }
        }
    }

    public static void Combine<T>(this List<CategorizedPropertyContainer<T>> containerList1,
        List<CategorizedPropertyContainer<T>> containerList2) where T : IDeviceProperty
    {
        // First pass: every list1 container absorbs each list2 container of the same category.
        foreach (CategorizedPropertyContainer<T> container1 in containerList1)
        {
            IEnumerable<CategorizedPropertyContainer<T>> containers =
                containerList2.Where(c => c.CategoryName == container1.CategoryName);

            foreach (CategorizedPropertyContainer<T> container2 in containers)
            {
                container1.Combine(container2);
            }
        }

        // Second pass: list2 categories missing from list1 are copied in as new containers, and
        // merging into categories already present adds nothing new. If list2 has two containers of
        // a new category, the first is copied and the second is merged into that copy.
        foreach (CategorizedPropertyContainer<T> container2 in containerList2)
        {
            CategorizedPropertyContainer<T> container = containerList1.FirstOrDefault(c =>
                c.CategoryName == container2.CategoryName);

            if (container == null)
            {
                container = new CategorizedPropertyContainer<T>(container2.CategoryName,
                    container2.CategoryDisplayName, container2.SortOrder);

                foreach (DevicePropertyGroup<T> propertyGroup in container2.PropertyGroups)
                {
                    DevicePropertyGroup<T> g = new DevicePropertyGroup<T>(propertyGroup.GroupName,
                        propertyGroup.GroupDisplayName, propertyGroup.SortOrder);
                    container.AddGroup(g);

                    foreach (T property in propertyGroup.Properties)
                    {
                        g.AddProperty(property);
                    }
                }

                containerList1.Add(container);
                // Re-sorting after each add keeps list1 ordered by SortOrder.
                containerList1.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
            }
            else
            {
                container.Combine(container2);
            }
        }
    }
}

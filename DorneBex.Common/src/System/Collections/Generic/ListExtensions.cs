/*
 * Removes an item from a generic or non-generic list and reports success as a bool: an absent
 * item, or any exception thrown by Remove, such as from a read-only list, yields false, while a
 * null list still throws.
 */
namespace System.Collections.Generic;

public static class ListExtensions
{
    public static bool TryRemove<T>(this IList<T> list, T item)
    {
        if (list is null)
        {
            throw new ArgumentNullException(nameof(list));
        }

        // Checking Contains first returns false without ever calling Remove.
        if (!list.Contains(item))
        {
            return false;
        }

        try
        {
            list.Remove(item);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryRemove(this System.Collections.IList list, object item)
    {
        if (list is null)
        {
            throw new ArgumentNullException(nameof(list));
        }

        if (!list.Contains(item))
        {
            return false;
        }

        try
        {
            list.Remove(item);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

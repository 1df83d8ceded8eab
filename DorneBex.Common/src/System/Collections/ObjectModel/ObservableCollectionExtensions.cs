/*
 * Adds items one by one, so the collection raises a change notification for each.
 */
namespace System.Collections.ObjectModel;

public static class ObservableCollectionExtensions
{
    public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }
}

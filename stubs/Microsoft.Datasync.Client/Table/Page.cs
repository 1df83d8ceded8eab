// Stand-in for Microsoft.Datasync.Client (not served): one page of items read from a table.
namespace Microsoft.Datasync.Client.Table;

public class Page<T>
{
    public IEnumerable<T> Items { get; set; } = Array.Empty<T>();

    /// <summary>
    /// The number of matching items before paging, when it was asked for.
    /// </summary>
    public long? Count { get; set; }

    public Uri? NextLink { get; set; }
}

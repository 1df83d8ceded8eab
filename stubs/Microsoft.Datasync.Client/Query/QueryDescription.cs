// Stand-in for Microsoft.Datasync.Client (not served): what to read from (or delete in) one offline table.
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client.Query;

public class QueryDescription
{
    public QueryDescription(string tableName)
    {
        TableName = tableName;
    }

    public string TableName { get; }

    /// <summary>
    /// Keeps the rows for which it returns true; null keeps every row.
    /// </summary>
    public Func<JObject, bool>? Filter { get; set; }

    /// <summary>
    /// Columns to sort by, in order.
    /// </summary>
    public IList<(string Field, bool Descending)> Ordering { get; } = new List<(string, bool)>();

    public int? Skip { get; set; }

    public int? Top { get; set; }

    public bool IncludeTotalCount { get; set; }

    /// <summary>
    /// Columns to return; empty returns every column.
    /// </summary>
    public IList<string> Selection { get; } = new List<string>();

    /// <summary>
    /// Applies filter, ordering, count and paging to rows already read.
    /// </summary>
    public Table.Page<JObject> Apply(IEnumerable<JObject> rows)
    {
        IEnumerable<JObject> result = Filter == null ? rows : rows.Where(Filter);
        IOrderedEnumerable<JObject>? ordered = null;
        foreach (var (field, descending) in Ordering)
        {
            Func<JObject, object?> key = row => (row[field] as JValue)?.Value;
            ordered = ordered == null
                ? (descending ? result.OrderByDescending(key, Comparer<object?>.Default) : result.OrderBy(key, Comparer<object?>.Default))
                : (descending ? ordered.ThenByDescending(key, Comparer<object?>.Default) : ordered.ThenBy(key, Comparer<object?>.Default));
        }

        var list = (ordered ?? result).ToList();
        long? count = IncludeTotalCount ? list.Count : null;
        IEnumerable<JObject> page = list;
        if (Skip is > 0)
            page = page.Skip(Skip.Value);
        if (Top != null)
            page = page.Take(Top.Value);
        if (Selection.Count > 0)
            page = page.Select(row => new JObject(row.Properties().Where(p => Selection.Contains(p.Name))));
        return new Table.Page<JObject> { Items = page.ToList(), Count = count };
    }
}

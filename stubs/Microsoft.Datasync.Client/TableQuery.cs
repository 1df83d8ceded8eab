// Stand-in for Microsoft.Datasync.Client (not served): runs table queries over the items of an offline table.
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Microsoft.Datasync.Client;

/// <summary>
/// Answers table queries by loading every item from the source delegate, then filtering, sorting,
/// paging and projecting in memory. Each builder call returns a new query and leaves the one it was
/// called on unchanged. Filters and sort keys are written against the projected type, so each is
/// wrapped to run the current projection on the source item first. Execution applies all filters,
/// then the sort keys in order (OrderBy restarts them), then skip and take, and projects last; the
/// count methods count that paged list. QueryExpression makes a NullReferenceException give false
/// or a null key, and makes Contains, StartsWith and EndsWith ignore case.
/// </summary>
internal sealed class TableQuery<TSource, T> : ITableQuery<T>
{
    private readonly Func<CancellationToken, Task<IReadOnlyList<TSource>>> _source;
    private readonly IReadOnlyList<Func<TSource, bool>> _filters;
    private readonly IReadOnlyList<(Func<TSource, object?> Key, bool Descending)> _ordering;
    private readonly int? _skip;
    private readonly int? _take;
    private readonly Func<TSource, T> _projection;

    public TableQuery(Func<CancellationToken, Task<IReadOnlyList<TSource>>> source, Func<TSource, T> projection)
        : this(source, Array.Empty<Func<TSource, bool>>(), Array.Empty<(Func<TSource, object?>, bool)>(), null, null, projection)
    {
    }

    private TableQuery(Func<CancellationToken, Task<IReadOnlyList<TSource>>> source, IReadOnlyList<Func<TSource, bool>> filters,
        IReadOnlyList<(Func<TSource, object?>, bool)> ordering, int? skip, int? take, Func<TSource, T> projection)
    {
        _source = source;
        _filters = filters;
        _ordering = ordering;
        _skip = skip;
        _take = take;
        _projection = projection;
    }

    private TableQuery<TSource, T> With(IReadOnlyList<Func<TSource, bool>>? filters = null, IReadOnlyList<(Func<TSource, object?>, bool)>? ordering = null,
        int? skip = null, int? take = null)
        => new(_source, filters ?? _filters, ordering ?? _ordering, skip ?? _skip, take ?? _take, _projection);

    public ITableQuery<T> Where(Expression<Func<T, bool>> predicate)
    {
        var test = QueryExpression.CompilePredicate(predicate);
        var projection = _projection;
        return With(filters: _filters.Append(item => test(projection(item))).ToList());
    }

    public ITableQuery<U> Select<U>(Expression<Func<T, U>> selector)
    {
        var select = selector.Compile();
        var projection = _projection;
        return new TableQuery<TSource, U>(_source, _filters, _ordering, _skip, _take, item => select(projection(item)));
    }

    public ITableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector) => AddOrdering(keySelector, false, true);

    public ITableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => AddOrdering(keySelector, true, true);

    public ITableQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector) => AddOrdering(keySelector, false, false);

    public ITableQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => AddOrdering(keySelector, true, false);

    private ITableQuery<T> AddOrdering<TKey>(Expression<Func<T, TKey>> keySelector, bool descending, bool first)
    {
        var key = QueryExpression.CompileKey(keySelector);
        var projection = _projection;
        (Func<TSource, object?>, bool) entry = (item => key(projection(item)), descending);
        var ordering = first ? new[] { entry } : _ordering.Append(entry).ToArray();
        return With(ordering: ordering);
    }

    public ITableQuery<T> Skip(int count) => With(skip: (_skip ?? 0) + count);

    public ITableQuery<T> Take(int count) => With(take: _take == null ? count : Math.Min(_take.Value, count));

    private async Task<List<T>> ExecuteAsync(CancellationToken cancellationToken, bool page = true)
    {
        IEnumerable<TSource> items = await _source(cancellationToken).ConfigureAwait(false);
        foreach (var filter in _filters)
        {
            items = items.Where(filter);
        }

        IOrderedEnumerable<TSource>? ordered = null;
        foreach (var (key, descending) in _ordering)
        {
            ordered = ordered == null
                ? (descending ? items.OrderByDescending(key, QueryExpression.KeyComparer) : items.OrderBy(key, QueryExpression.KeyComparer))
                : (descending ? ordered.ThenByDescending(key, QueryExpression.KeyComparer) : ordered.ThenBy(key, QueryExpression.KeyComparer));
        }

        items = ordered ?? items;
        if (page && _skip is > 0)
            items = items.Skip(_skip.Value);
        if (page && _take != null)
            items = items.Take(_take.Value);
        return items.Select(_projection).ToList();
    }

    public async IAsyncEnumerable<T> ToAsyncEnumerable()
    {
        foreach (var item in await ExecuteAsync(CancellationToken.None).ConfigureAwait(false))
        {
            yield return item;
        }
    }

    public Task<List<T>> ToListAsync(CancellationToken cancellationToken = default) => ExecuteAsync(cancellationToken);

    public async Task<IEnumerable<T>> ToEnumerableAsync(CancellationToken cancellationToken = default) => await ExecuteAsync(cancellationToken).ConfigureAwait(false);

    public async Task<long> LongCountAsync(CancellationToken cancellationToken = default)
        => (await ExecuteAsync(cancellationToken).ConfigureAwait(false)).Count;

    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
        => (await ExecuteAsync(cancellationToken).ConfigureAwait(false)).Count;
}

/// <summary>
/// Compiles query expressions so they behave as they would against the store's SQL: a null along
/// a member path makes a filter false instead of throwing, and Contains, StartsWith and EndsWith
/// ignore case as LIKE does.
/// </summary>
internal static class QueryExpression
{
    public static readonly IComparer<object?> KeyComparer = Comparer<object?>.Create((a, b) => a switch
    {
        null => b == null ? 0 : -1,
        string s when b is string t => string.CompareOrdinal(s, t),
        _ => b == null ? 1 : Comparer<object>.Default.Compare(a, b),
    });

    public static Func<T, bool> CompilePredicate<T>(Expression<Func<T, bool>> predicate)
    {
        var compiled = ((Expression<Func<T, bool>>)new LikeVisitor().Visit(predicate)).Compile();
        return item =>
        {
            try
            {
                return compiled(item);
            }
            catch (NullReferenceException)
            {
                return false;
            }
        };
    }

    public static Func<T, object?> CompileKey<T, TKey>(Expression<Func<T, TKey>> keySelector)
    {
        var compiled = keySelector.Compile();
        return item =>
        {
            try
            {
                return compiled(item);
            }
            catch (NullReferenceException)
            {
                return null;
            }
        };
    }

    private sealed class LikeVisitor : ExpressionVisitor
    {
        private static readonly string[] LikeMethods = [nameof(string.Contains), nameof(string.StartsWith), nameof(string.EndsWith)];

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (node.Method.DeclaringType == typeof(string) && LikeMethods.Contains(node.Method.Name)
                && node.Arguments.Count == 1 && node.Arguments[0].Type == typeof(string) && node.Object != null)
            {
                var method = typeof(string).GetMethod(node.Method.Name, [typeof(string), typeof(StringComparison)])!;
                return Expression.Call(Visit(node.Object), method, Visit(node.Arguments[0]), Expression.Constant(StringComparison.OrdinalIgnoreCase));
            }

            return base.VisitMethodCall(node);
        }
    }
}

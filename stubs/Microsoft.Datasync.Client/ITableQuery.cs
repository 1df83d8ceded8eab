// Stand-in for Microsoft.Datasync.Client (not served): LINQ-style queries over an offline table.
using System.Linq.Expressions;

namespace Microsoft.Datasync.Client;

/// <summary>
/// A query over an offline table. As with a service query, filters and ordering apply before
/// <see cref="Skip"/> and <see cref="Take"/>, whatever order they are added in.
/// </summary>
public interface ITableQuery<T>
{
    ITableQuery<T> Where(Expression<Func<T, bool>> predicate);

    ITableQuery<U> Select<U>(Expression<Func<T, U>> selector);

    ITableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);

    ITableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector);

    ITableQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector);

    ITableQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> keySelector);

    ITableQuery<T> Skip(int count);

    ITableQuery<T> Take(int count);

    IAsyncEnumerable<T> ToAsyncEnumerable();

    Task<List<T>> ToListAsync(CancellationToken cancellationToken = default);

    Task<IEnumerable<T>> ToEnumerableAsync(CancellationToken cancellationToken = default);

    Task<long> LongCountAsync(CancellationToken cancellationToken = default);

    Task<int> CountAsync(CancellationToken cancellationToken = default);
}

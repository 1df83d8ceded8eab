namespace ELBELIA.Alta;

/// <summary>
/// Compares objects by a value taken from each of them, with the comparer given for that value.
/// </summary>
/// <typeparam name="T">The type of objects to compare.</typeparam>
public class CustomSortExpressionComparer<T> : IComparer<T>
{
	private readonly Comparison<T> _comparison;

	private CustomSortExpressionComparer(Comparison<T> comparison) => _comparison = comparison;

	/// <inheritdoc />
	public int Compare(T? x, T? y) => _comparison(x!, y!);

	/// <summary>
	/// Orders by the expression's value, smallest first, as the comparer orders those values.
	/// </summary>
	public static CustomSortExpressionComparer<T> Ascending<TComparable>(Func<T, TComparable> expression, IComparer<TComparable> comparer)
		=> new((x, y) => comparer.Compare(expression(x), expression(y)));

	/// <summary>
	/// Orders by the expression's value, largest first, as the comparer orders those values.
	/// </summary>
	public static CustomSortExpressionComparer<T> Descending<TComparable>(Func<T, TComparable> expression, IComparer<TComparable> comparer)
		=> new((x, y) => comparer.Compare(expression(y), expression(x)));
}

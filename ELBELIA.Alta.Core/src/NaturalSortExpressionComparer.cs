using DorneBex.Core;

namespace ELBELIA.Alta;

/// <summary>
/// Compares objects for natural sorting.
/// </summary>
/// <typeparam name="T">The type of objects to compare.</typeparam>
public class NaturalSortExpressionComparer<T> : IComparer<T>
{
	/// <summary>
	/// Comparer&lt;T&gt;.Default orders null before any non-null value, and throws if T implements
	/// neither IComparable&lt;T&gt; nor IComparable.
	/// </summary>
	private readonly IComparer<T> _comparer = Comparer<T>.Default;

	/// <summary>
	/// Instances a new object of this type.
	/// </summary>
	public NaturalSortExpressionComparer() {}

	/// <inheritdoc />
	public int Compare(T? x, T? y)
	{
		// Natural ordering applies only when both operands are strings. A string compared with
		// null, or with a value of another type when T is object, falls through to the default
		// comparer.
		if (x is string sX && y is string sY)
			return NaturalSort.Compare(sX, sY);

		return _comparer.Compare(x, y);
	}

	/// <summary>
	/// Return a natural sort expression comparer for the specified expression.  If the expression
	/// result is a string type, the comparer performs a natural string comparison, otherwise it
	/// performs a standard comparison.
	/// </summary>
	/// <typeparam name="TComparable">The type to be sorted in the expression.</typeparam>
	/// <param name="expression">The expression.</param>
	/// <returns>The non-null comparer.</returns>
	public static CustomSortExpressionComparer<T> Ascending<TComparable>( Func<T, TComparable> expression )
		=> CustomSortExpressionComparer<T>.Ascending( expression, new NaturalSortExpressionComparer<TComparable>() );

	/// <summary>
	/// Return a natural sort expression comparer for the specified expression.  If the expression
	/// result is a string type, the comparer performs a natural string comparison, otherwise it
	/// performs a standard comparison.
	/// </summary>
	/// <typeparam name="TComparable">The type to be sorted in the expression.</typeparam>
	/// <param name="expression">The expression.</param>
	/// <returns>The non-null comparer.</returns>
	public static CustomSortExpressionComparer<T> Descending<TComparable>( Func<T, TComparable> expression )
		=> CustomSortExpressionComparer<T>.Descending( expression, new NaturalSortExpressionComparer<TComparable>() );
}

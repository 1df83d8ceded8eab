/*
 * Holds a condition, given as trait filters, plus the actions to run when it holds and an optional
 * list to run when it does not, in a record with init-only properties. Equality and hashing are
 * written out by hand so the arrays compare element by element rather than by reference. Equals
 * applies SequenceEqual to each of the three arrays, and GetHashCode folds each array's element
 * hashes into one value. The copy constructor used by `with` copies the array references, so a
 * copy shares its arrays with the source.
 */
using DorneBex.DataSync.Model.Logic;
using DorneBex.DataSync.Model.Query;

namespace DorneBex.DataSync.Model.MetaData;

public record ConditionalActionMetaData
{
    private readonly TraitFilter[] _conditionFilters;
    private readonly ConditionalAction[] _thenActions;
    private readonly ConditionalAction[]? _elseActions;

    /// <inheritdoc />
    protected virtual Type EqualityContract => typeof(ConditionalActionMetaData);

    /// <summary>
    /// Filters for the replace trait.
    /// </summary>
    public TraitFilter[] ConditionFilters
    {
        get => _conditionFilters;
        init => _conditionFilters = value;
    }

    /// <summary>
    /// Actions to perform if the condition is met.
    /// </summary>
    public ConditionalAction[] ThenActions
    {
        get => _thenActions;
        init => _thenActions = value;
    }

    /// <summary>
    /// Actions to perform if the condition is not met.
    /// </summary>
    public ConditionalAction[]? ElseActions
    {
        get => _elseActions;
        init => _elseActions = value;
    }

    /// <inheritdoc />
    public virtual bool Equals(ConditionalActionMetaData? other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        // All three arrays must hold equal elements in the same order. Two null ElseActions count
        // as equal, but a null array never equals an empty one.
        return SequenceEqual(ConditionFilters, other?.ConditionFilters)
               && SequenceEqual(ThenActions, other?.ThenActions)
               && SequenceEqual(ElseActions, other?.ElseActions);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // The array hashes below are computed element by element, matching Equals.
        int hc = GetSequenceHashCode(ConditionFilters);
        // Example: filter hash 5 and action hash 2 give 5 * 397 = 1985, and 1985 ^ 2 = 1987.
        // Overflow wraps in the default unchecked context.
        hc = (hc * 397) ^ GetSequenceHashCode(ThenActions);
        hc = (hc * 397) ^ GetSequenceHashCode(ElseActions);
        return hc;
    }

    /// <summary>
    /// A null array and an empty array both hash to 0. Element order changes the result.
    /// </summary>
    private static int GetSequenceHashCode<T>(T[]? array)
    {
        if (array == null) return 0;
        int hc = 0;
        foreach (var item in array)
            hc = (hc * 397) ^ GetHashCodeSafe(item);
        return hc;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(nameof(ConditionalActionMetaData));
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
            stringBuilder.Append(' ');
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <inheritdoc />
    protected virtual bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, rather
        // than overflowing during deeply nested printing.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("ConditionFilters = ");
        builder.Append(_conditionFilters);
        builder.Append(", ThenActions = ");
        builder.Append(_thenActions);
        builder.Append(", ElseActions = ");
        builder.Append(_elseActions);
        return true;
    }

    /// <inheritdoc />
    protected ConditionalActionMetaData(ConditionalActionMetaData original)
    {
        // The arrays are shared rather than cloned, so writing into an element of the copy's array
        // also changes the original.
        _conditionFilters = original._conditionFilters;
        _thenActions = original._thenActions;
        _elseActions = original._elseActions;
    }

    /// <inheritdoc />
    public ConditionalActionMetaData() { }

    internal static bool SequenceEqual<T>(T[]? a, T[]? b)
    {
        // Also covers the case where both arrays are null.
        if (ReferenceEquals(a, b)) return true;
        return a != null && b != null && a.SequenceEqual(b);
    }

    internal static int GetHashCodeSafe<T>(T? obj)
    {
        // Null elements contribute 0 to the sequence hash.
        return obj == null ? 0 : obj.GetHashCode();
    }
}

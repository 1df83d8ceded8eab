namespace DorneBex.DataSync.Model;

/// <summary>
/// A template object that may still carry a temporary name and wait for its final one, so that
/// lookups by name can tell whether it may be the object they look for.
/// </summary>
public interface ISupportExpectation
{
    /// <summary>
    /// The values the object is waiting for, or null when it holds its final values.
    /// </summary>
    ValueExpectation? Expectation { get; }
}

/// <summary>
/// The name an object with a temporary name expects to receive.
/// </summary>
/// <param name="ExpectedName">The expected final name.</param>
public sealed record ValueExpectation(string? ExpectedName)
{
    /// <summary>
    /// Tells whether <paramref name="name"/> may be the name this object is waiting for. Names are
    /// compared ordinally; with no expected name nothing is known.
    /// </summary>
    public ValueExpectedResponse ExpectName(string? name)
    {
        if (ExpectedName is null)
            return ValueExpectedResponse.Unknown;

        return string.Equals(ExpectedName, name, StringComparison.Ordinal)
            ? ValueExpectedResponse.PossibleMatch
            : ValueExpectedResponse.NoMatch;
    }
}

/// <summary>
/// The answer of <see cref="ValueExpectation.ExpectName"/>.
/// </summary>
public enum ValueExpectedResponse
{
    Unknown,
    NoMatch,
    PossibleMatch
}

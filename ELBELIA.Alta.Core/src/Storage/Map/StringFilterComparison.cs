namespace ELBELIA.Alta.Storage.Map;

/// <summary>
/// An enumeration of values that represent how a string filter compares values.
/// </summary>
public enum StringFilterComparison
{
	/// <summary>
	/// IsExactly matches the whole string; Contains matches a substring.
	/// </summary>
	IsExactly,
	Contains,
	/// <summary>
	/// Matches the whole string, where * stands for any run of characters and ? for one.
	/// </summary>
	GlobWildcard
}

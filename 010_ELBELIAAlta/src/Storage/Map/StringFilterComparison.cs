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
	Contains
}

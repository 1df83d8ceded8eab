namespace DorneBex.Mvvm;

/// <summary>
/// A screen request that can be reached by a route name and configured with query attributes.
/// </summary>
public interface IRoutableScreenRequest
{
	/// <summary>
	/// The name of the route.
	/// </summary>
	string RouteName { get; }

	/// <summary>
	/// Apply query parameters to the request.
	/// </summary>
	/// <param name="parameters"></param>
	void ApplyQueryAttributes(IDictionary<string, string> parameters);
}

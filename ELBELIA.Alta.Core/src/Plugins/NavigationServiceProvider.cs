using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Base for navigation providers; implements the standard dispose pattern so derived classes
/// override only Dispose(bool).
/// </summary>
public abstract class NavigationServiceProvider : INavigationServiceProvider, IDisposable
{
	public abstract string DisplayName { get; }
	public abstract string Name { get; }

	public abstract INavigationSetupMessage GetSetupMessage(bool isRelocation);

	public abstract NavigationData DeserializeNavigationData(string serializedNavigationData);

	public abstract Task<INavigator> CreateNavigator(NavigationData navigationData,
		MapProjectContext mapContext, IServiceProvider applicationServices);

	public abstract NavigationData GetCurrentNavigationData();

	/// <summary>
	/// Releases all resources used by this <see cref="NavigationServiceProvider"/>.
	/// </summary>
	public void Dispose()
	{
		Dispose(disposing: true);
		// Suppresses finalization because the derived cleanup has already run through
		// Dispose(true).
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// When overridden in a derived class, releases all resources used by this <see cref="NavigationServiceProvider"/>
	/// and, optionally, any managed resources.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{ }
}

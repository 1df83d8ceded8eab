/*
 * Adds registration to the container, either by factory delegate or by implementation type,
 * optionally as a singleton.
 */
namespace DorneBex.Mvvm;

public interface IAppServiceRegistrar : IAppServiceContainer
{
	void Register<TService>(Func<TService> instanceCreator, bool singleton = false) where TService : class;

	void Register<TService, TImplementation>(bool singleton = false) where TService : class where TImplementation : class, TService;
}

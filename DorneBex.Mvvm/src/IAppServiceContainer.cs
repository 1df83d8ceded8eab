/*
 * Resolves services by generic type or runtime Type, with asynchronous disposal.
 */
namespace DorneBex.Mvvm;

public interface IAppServiceContainer : IAsyncDisposable
{
	T Get<T>() where T : class;

	object Get(Type type);
}

/*
 * Registers ApplicationDispatcher as the single shared IAsyncDispatcher in the dependency
 * injection container.
 */
using DorneBex.Mvvm;
using Microsoft.Extensions.DependencyInjection;

namespace DorneBex.Wpf;

public static class JsWpfCompositionRoot
{
	public static void Compose(IServiceCollection serviceCollection)
	{
		serviceCollection.AddSingleton<IAsyncDispatcher, ApplicationDispatcher>();
	}
}

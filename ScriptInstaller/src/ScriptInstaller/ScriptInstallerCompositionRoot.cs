/*
 * Registers AppConfigurer as the singleton WPF service the host runs at startup, and MainViewModel
 * as transient.
 */
using Microsoft.Extensions.DependencyInjection;

namespace ScriptInstaller;

public static class ScriptInstallerCompositionRoot
{
	public static void Compose(IServiceCollection serviceCollection)
	{
		serviceCollection.AddSingleton<Dapplo.Microsoft.Extensions.Hosting.Wpf.IWpfService, ScriptInstaller.Program.AppConfigurer>();
		serviceCollection.AddTransient<ScriptInstaller.ViewModels.MainViewModel>();
	}
}

using ELBELIA.PluginManager.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.PluginManager;

/// <summary>
///     Registers the services required by the plugin manager in an <see cref="IServiceCollection" />.
/// </summary>
public static class PluginManagerCompositionRoot
{
    /// <summary>
    ///     Adds the plugin manager services and view models.
    /// </summary>
    /// <param name="serviceCollection"> The service collection. </param>
    public static void Compose(IServiceCollection serviceCollection)
    {
        // Singleton because it only holds paths and a logger; the view models are transient so
        // each screen gets a fresh instance.
        serviceCollection.AddSingleton<IManifestHelper, PluginManifestHelper>();
        serviceCollection.AddTransient<AboutPluginViewModel>();
        serviceCollection.AddTransient<InstallPluginViewModel>();
        serviceCollection.AddTransient<MainWindowViewModel>();
        serviceCollection.AddTransient<PluginActivateLocalViewModel>();
        serviceCollection.AddTransient<PluginActivateOnlineViewModel>();
        serviceCollection.AddTransient<PluginCreatorViewModel>();
        serviceCollection.AddTransient<PluginListViewModel>();
        serviceCollection.AddTransient<PluginViewModel>();
    }
}

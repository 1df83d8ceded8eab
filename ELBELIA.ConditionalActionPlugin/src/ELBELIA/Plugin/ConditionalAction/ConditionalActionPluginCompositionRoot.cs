#region using

using ELBELIA.ConditionalActionPlugin.ViewModels;
using Microsoft.Extensions.DependencyInjection;

#endregion

namespace ELBELIA.Plugin.ConditionalAction;

/// <summary>
/// Composition root/compositor for the plugin.
/// </summary>
public static class ConditionalActionPluginCompositionRoot
{
    /// <summary>
    /// Adds all of the services provided by the project into the provided collection of services.
    /// </summary>
    /// <param name="serviceCollection">The collection of services.</param>
    public static void Compose(IServiceCollection serviceCollection)
    {
        // Registered as transient, so each resolution yields a fresh designer view model; no state
        // is shared between designer instances.
        _ = serviceCollection.AddTransient<ConditionalActionDesignerViewModel>();
    }
}

using Microsoft.Extensions.DependencyInjection;

namespace DorneBex.Mvvm;

/// <summary>
/// Extensions for the service collection represented by a
/// <a href="https://learn.microsoft.com/en-us/dotnet/core/extensions/dependency-injection">dependency
/// injection</a> container.
/// </summary>
public static class ViewFactoryServiceCollectionExtensions
{
    /// <summary>
    /// Adds a view registerer to the service collection.
    /// </summary>
    /// <typeparam name="T">The type of <see cref="IViewRegisterer" /> to add.</typeparam>
    /// <param name="serviceCollection">This <see cref="IServiceCollection" />.</param>
    /// <remarks>A view registerer is a class that registers views (not view models) with view name lookups.</remarks>
    public static void AddViewRegisterer<T>(this IServiceCollection serviceCollection)
        where T : class, IViewRegisterer
    {
        // Transient lifetime with the interface as the service type means several registerers can
        // be added, and resolving IEnumerable<IViewRegisterer> gives a new instance of each.
        _ = serviceCollection.AddTransient<IViewRegisterer, T>();
    }
}

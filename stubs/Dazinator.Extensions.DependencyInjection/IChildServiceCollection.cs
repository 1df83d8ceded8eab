// Stand-in for Dazinator.Extensions.DependencyInjection's IChildServiceCollection: a service collection for a child container.
using Microsoft.Extensions.DependencyInjection;

namespace Dazinator.Extensions.DependencyInjection.ChildContainers;

/// <summary>
/// The child's own registrations (the list itself) beside the parent's registrations it builds on.
/// </summary>
public interface IChildServiceCollection : IServiceCollection
{
    void ConfigureParentServices(Action<IServiceCollection> configureServices);

    void ConfigureChildServices(Action<IServiceCollection> configureServices);

    IEnumerable<ServiceDescriptor> GetParentServiceDescriptors();

    IEnumerable<ServiceDescriptor> GetChildServiceDescriptors();

    IChildServiceCollection AutoDuplicateSingletons(Action<IChildServiceCollection> configureServices);

    IChildServiceCollection ConfigureServices(Action<IServiceCollection> configureServices);
}

// Stand-in for Dazinator.Extensions.DependencyInjection's ChildServiceCollection: the child's registrations over a copy of the parent's.
using Microsoft.Extensions.DependencyInjection;

namespace Dazinator.Extensions.DependencyInjection.ChildContainers;

public sealed class ChildServiceCollection : List<ServiceDescriptor>, IChildServiceCollection
{
    private readonly List<ServiceDescriptor> _parentServices;

    public ChildServiceCollection(IEnumerable<ServiceDescriptor> parentServices)
    {
        _parentServices = [.. parentServices];
    }

    public bool IsReadOnly => false;

    /// <summary>Adds registrations on the parent's side of this child only; the parent container is not changed.</summary>
    public void ConfigureParentServices(Action<IServiceCollection> configureServices)
    {
        var parent = new ServiceCollection();
        configureServices(parent);
        _parentServices.AddRange(parent);
    }

    public void ConfigureChildServices(Action<IServiceCollection> configureServices) => configureServices(this);

    public IEnumerable<ServiceDescriptor> GetParentServiceDescriptors() => _parentServices;

    public IEnumerable<ServiceDescriptor> GetChildServiceDescriptors() => this;

    /// <summary>Singletons registered here belong to the child, so the child builds its own instances.</summary>
    public IChildServiceCollection AutoDuplicateSingletons(Action<IChildServiceCollection> configureServices)
    {
        configureServices(this);
        return this;
    }

    public IChildServiceCollection ConfigureServices(Action<IServiceCollection> configureServices)
    {
        configureServices(this);
        return this;
    }
}

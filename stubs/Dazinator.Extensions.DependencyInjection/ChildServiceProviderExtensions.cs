// Stand-in for Dazinator.Extensions.DependencyInjection's CreateChildServiceProvider: a child container that falls back to its parent.
using Dazinator.Extensions.DependencyInjection.ChildContainers;
using Microsoft.Extensions.DependencyInjection;

namespace Dazinator.Extensions.DependencyInjection;

public static class ChildServiceProviderExtensions
{
    /// <summary>
    /// Builds a child container: the parent's transient and scoped registrations, then the child's own
    /// (so the child's win), built by <paramref name="buildChildProvider"/>. What the child cannot
    /// resolve is resolved by <paramref name="parentServiceProvider"/>.
    /// </summary>
    public static IServiceProvider CreateChildServiceProvider(this IServiceProvider parentServiceProvider,
        IServiceCollection parentServices,
        Action<IChildServiceCollection> configureChildServices,
        Func<IServiceCollection, IServiceProvider> buildChildProvider,
        ParentSingletonBehaviour parentSingletonBehaviour)
    {
        var child = new ChildServiceCollection(parentServices);
        configureChildServices(child);

        IServiceCollection services = new ServiceCollection();
        // Parent singletons stay with the parent (Omit); the rest the child can build itself.
        foreach (var descriptor in child.GetParentServiceDescriptors())
        {
            if (!descriptor.IsSingleton() && !child.Contains(descriptor))
            {
                services.Add(descriptor);
            }
        }

        foreach (var descriptor in child.GetChildServiceDescriptors())
        {
            services.Add(descriptor);
        }

        return new ChildServiceProvider(buildChildProvider(services), parentServiceProvider);
    }

    private sealed class ChildServiceProvider : IServiceProvider, IDisposable, IAsyncDisposable
    {
        private readonly IServiceProvider _child;
        private readonly IServiceProvider _parent;

        public ChildServiceProvider(IServiceProvider child, IServiceProvider parent)
        {
            _child = child;
            _parent = parent;
        }

        public object? GetService(Type serviceType) => _child.GetService(serviceType) ?? _parent.GetService(serviceType);

        public void Dispose() => (_child as IDisposable)?.Dispose();

        public ValueTask DisposeAsync() => _child is IAsyncDisposable d ? d.DisposeAsync() : ValueTask.CompletedTask;
    }
}

// Stand-in for Dazinator.Extensions.DependencyInjection's ServiceDescriptor helpers.
using Microsoft.Extensions.DependencyInjection;

namespace Dazinator.Extensions.DependencyInjection;

public static class ServiceDescriptorExtensions
{
    public static bool IsOpenGeneric(this ServiceDescriptor descriptor) => descriptor.ServiceType.IsGenericTypeDefinition;

    public static bool IsSingleton(this ServiceDescriptor descriptor) => descriptor.Lifetime == ServiceLifetime.Singleton;

    public static bool IsSingletonOpenGeneric(this ServiceDescriptor descriptor) => descriptor.IsSingleton() && descriptor.IsOpenGeneric();
}

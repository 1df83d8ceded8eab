// Stand-in for Dazinator.Extensions.DependencyInjection's ParentSingletonBehaviour: how a child container treats the parent's singletons.
namespace Dazinator.Extensions.DependencyInjection.ChildContainers;

public enum ParentSingletonBehaviour
{
    /// <summary>
    /// Parent singletons are not added to the child collection: the caller registers what the child
    /// needs, and anything else the child lacks is resolved through the parent provider.
    /// </summary>
    Omit = 3
}

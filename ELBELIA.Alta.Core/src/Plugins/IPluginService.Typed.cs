/*
 * Narrows the untyped service's interface object to T; new hides the object-typed property, and
 * out lets the wrapper be used as one of a base type.
 */
namespace ELBELIA.Alta.Plugins
{
    public interface IPluginService<out T> : IPluginService where T : class
    {
        new T ServiceInterface { get; }
    }
}

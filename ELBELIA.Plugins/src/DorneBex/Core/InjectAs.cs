/*
 * Names the lifetime modes that Injectable attributes can request, such as ForwardSingleton.
 */
namespace DorneBex.Core
{
    internal enum InjectAs
    {
        Transient,
        Singleton,
        ForwardSingleton
    }
}

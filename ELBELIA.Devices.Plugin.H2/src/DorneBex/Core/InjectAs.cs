/*
 * Lists three injection lifetimes; Transient is the default value, zero.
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

/*
 * Internal enumeration with three members: Transient, Singleton and ForwardSingleton.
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

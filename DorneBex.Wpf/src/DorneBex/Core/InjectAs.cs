/*
 * Three injection lifetimes numbered 0 to 2; Transient is the default.
 */
namespace DorneBex.Core
{
    internal enum InjectAs
    {
        Transient = 0,
        Singleton = 1,
        ForwardSingleton = 2,
    }
}

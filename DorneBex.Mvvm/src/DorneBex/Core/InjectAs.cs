/*
 * Internal set of three injection modes; Transient is zero, so it is the default.
 */
namespace DorneBex.Core;

internal enum InjectAs
{
    Transient = 0,
    Singleton = 1,
    ForwardSingleton = 2
}

/*
 * Names three injection modes numbered 0 to 2; Transient is the default value.
 */
namespace DorneBex.Core;

internal enum InjectAs
{
    Transient = 0,
    Singleton = 1,
    ForwardSingleton = 2,
}

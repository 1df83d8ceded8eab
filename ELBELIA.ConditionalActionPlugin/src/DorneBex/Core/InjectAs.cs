/*
 * Declares three named choices, Transient, Singleton and ForwardSingleton, valued zero to two in
 * order.
 */
namespace DorneBex.Core;

enum InjectAs {
    Transient,
    Singleton,
    ForwardSingleton
}

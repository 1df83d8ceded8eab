namespace DorneBex.Core;

/// <summary>
/// Describes how the attributed type wants to be injected through DI.
/// </summary>
internal enum InjectAs
{
    /// <summary>
    /// The object needs to be registered as a transient service.
    /// </summary>
    Transient = default,
    /// <summary>
    /// The object needs to be registered as a internal singleton service.
    /// </summary>
    Singleton,
    /// <summary>
    /// The object needs to be registered as a internal singleton service and it will be forwarded to be registered as its own public type.
    /// </summary>
    /// <remarks>
    /// This is analogous with registering the object via a factory as a public type.
    /// </remarks>
    ForwardSingleton
}

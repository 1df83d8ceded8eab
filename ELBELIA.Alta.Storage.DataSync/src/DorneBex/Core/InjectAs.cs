namespace DorneBex.Core;

/// <summary>
/// Represents the type of injection in the service container.
/// </summary>
internal enum InjectAs
{
    /// <summary>
    /// Lifetime with which a type is registered in the service container.
    /// </summary>
    Transient,
    Singleton,
    ForwardSingleton
}

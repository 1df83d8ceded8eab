namespace DorneBex.Core;

/// <summary>
/// Enumeration used when establishing service mappings.
/// </summary>
internal enum InjectAs
{
    Transient,
    Singleton,
    /// <summary>
    /// Differs from Singleton in the mapping it produces, so the two are not interchangeable.
    /// </summary>
    ForwardSingleton
}

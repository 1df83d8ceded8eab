namespace DorneBex.Core
{
    /// <summary>
    /// How an implementation should be registered with the DI container.
    /// </summary>
    internal enum InjectAs
    {
        /// <summary>
        /// Continuously create new instances.
        /// </summary>
        Transient,

        /// <summary>
        /// Only one instance is ever created per interface.
        /// </summary>
        Singleton,

        /// <summary>
        /// Only one instance is ever created but can be used to
        /// construct singleton instances from multiple interfaces.
        /// </summary>
        ForwardSingleton
    }
}

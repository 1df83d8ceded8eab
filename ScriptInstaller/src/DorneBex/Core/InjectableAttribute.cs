namespace DorneBex.Core
{
    /// <summary>
    /// Marks a type for registration in the composition root with the given lifetime.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
    internal sealed class InjectableAttribute : Attribute
    {
        public InjectableAttribute(InjectAs injectionType)
        {
            InjectionType = injectionType;
        }

        public InjectAs InjectionType { get; }
    }
}

namespace DorneBex.Core
{
    /// <summary>
    /// Marks a type for registration in the composition root as the named service type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
    internal sealed class InjectableAttribute<TService> : Attribute
    {
        public InjectableAttribute(InjectAs injectionType)
        {
            InjectionType = injectionType;
        }

        public InjectAs InjectionType { get; }
    }
}

/*
 * Marker attributes with no logic of their own: each only keeps what its constructor receives, an
 * InjectAs value, a decoratee type, or nothing.
 */
namespace DorneBex.Core;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute(InjectAs injectionType) : Attribute {
    public InjectAs InjectionType { get; } = injectionType;
}

/// <summary>
/// The generic form names the service as TService; AllowMultiple lets one type carry several, such
/// as one per TService.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute<TService>(InjectAs injectionType) : Attribute {
    public InjectAs InjectionType { get; } = injectionType;
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class DecoratorAttribute(Type type) : Attribute {
    public Type DecorateeType { get; } = type;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class InjectableCompositionAttribute : Attribute { }

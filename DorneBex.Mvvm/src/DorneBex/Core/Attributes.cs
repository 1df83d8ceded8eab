/*
 * Declares attributes with no behaviour of their own; those with constructor parameters only keep
 * the given value, a type, a name and namespace, or an InjectAs mode, in a read-only property.
 */
using System;

namespace DorneBex.Core;

/// <summary>
/// Inherited = false means a subclass of an annotated class does not pick this attribute up through
/// reflection.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class AutoViewAttribute(Type viewModelType) : Attribute
{
    public Type ViewModelType { get; } = viewModelType;
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class DecoratorAttribute(Type type) : Attribute
{
    public Type DecorateeType { get; } = type;
}

/// <summary>
/// Targets the assembly and disallows multiples, so one assembly declares at most one composition
/// root name and namespace pair.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
internal sealed class CompositionRootAttribute(string compositionRootName, string @namespace) 
    : Attribute
{
    public string CompositionRootName { get; } = compositionRootName;
    public string Namespace { get; } = @namespace;
}

/// <summary>
/// AllowMultiple lets a single type carry several Injectable attributes, each with its own InjectAs
/// value.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute(InjectAs injectionType) : Attribute
{
    public InjectAs InjectionType { get; } = injectionType;
}

/// <summary>
/// TService is only a type argument; the class itself stores nothing but InjectionType.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute<TService>(InjectAs injectionType) : Attribute
{
    public InjectAs InjectionType { get; } = injectionType;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class InjectableCompositionAttribute : Attribute;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
internal sealed class ReactivePropertyAttribute : Attribute;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class ScreenMessageAttribute : Attribute;

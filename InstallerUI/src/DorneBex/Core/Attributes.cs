// This part's copy of the source generator's attribute definitions (the generator emits them into each assembly).
using System;

namespace DorneBex.Core;

/// <summary>
/// How a type is registered for dependency injection.
/// </summary>
internal enum InjectAs
{
    Transient,
    Singleton,
    ForwardSingleton
}

/// <summary>
/// Marks a view for the view registerer, naming the view model it shows.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class AutoViewAttribute(Type viewModelType) : Attribute
{
    public Type ViewModelType { get; } = viewModelType;
}

/// <summary>
/// Marks a type for registration in the composition root, with the lifetime it is registered with.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute(InjectAs injectionType) : Attribute
{
    public InjectAs InjectionType { get; } = injectionType;
}

/// <summary>
/// The generic form names the service type the annotated type is registered as.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute<TService>(InjectAs injectionType) : Attribute
{
    public InjectAs InjectionType { get; } = injectionType;
}

/// <summary>
/// Marks the constructor the composition root builds an injectable type with.
/// </summary>
[AttributeUsage(AttributeTargets.Constructor, Inherited = false, AllowMultiple = false)]
internal sealed class InjectAttribute : Attribute;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class ScreenMessageAttribute : Attribute;

/*
 * Declares internal attributes that either hold their constructor arguments in read-only
 * properties or carry no data at all. None of them contains logic, so their effect depends
 * entirely on the code that reads them.
 */
namespace DorneBex.Core;
using System;

/// <summary>
/// Limited to one per class and not inherited, so a derived class does not carry its base class's
/// view model type.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class AutoViewAttribute : Attribute {
    public AutoViewAttribute(Type viewModelType) {
        ViewModelType = viewModelType;
    }

    public Type ViewModelType { get; }
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class DecoratorAttribute : Attribute {
    public DecoratorAttribute(Type type) {
        DecorateeType = type;
    }

    public Type DecorateeType { get; }
}

/// <summary>
/// Applied to the assembly rather than a type, at most once.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
internal sealed class CompositionRootAttribute : Attribute {
    /// <summary>
    /// The @ prefix is needed because namespace is a C# keyword.
    /// </summary>
    public CompositionRootAttribute(string compositionRootName, string @namespace) {
        CompositionRootName = compositionRootName;
        Namespace = @namespace;
    }

    public string CompositionRootName { get; }

    public string Namespace { get; }
}

/// <summary>
/// Marks a class for registration with the given lifetime, as itself or (generic form) as TService.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute : Attribute {
    public InjectableAttribute(InjectAs injectionType) {
        InjectionType = injectionType;
    }

    public InjectAs InjectionType { get; }
}

/// <summary>
/// AllowMultiple is true, so one type can be marked several times with different TService
/// arguments. A generic attribute class needs C# 11 or later.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute<TService> : Attribute {
    public InjectableAttribute(InjectAs injectionType) {
        InjectionType = injectionType;
    }

    public InjectAs InjectionType { get; }
}

/// <summary>
/// Carries no data; only its presence on a class matters.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class InjectableCompositionAttribute : Attribute {
}

/// <summary>
/// The only attribute here that can be placed on properties and fields rather than on types or the
/// assembly.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
internal sealed class ReactivePropertyAttribute : Attribute {
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class ScreenMessageAttribute : Attribute {
}

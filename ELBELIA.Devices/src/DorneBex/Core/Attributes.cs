namespace DorneBex.Core;

/// <summary>
/// Associates a view with the type of its view model.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class AutoViewAttribute : Attribute
{
    /// <summary>
    /// Allowed once per class and not inherited, so a view deriving from an annotated view needs
    /// its own attribute.
    /// </summary>
    public AutoViewAttribute(Type viewModelType)
    {
        ViewModelType = viewModelType;
    }

    public Type ViewModelType
    {
        get;
    }
}

/// <summary>
/// Marks a class as a decorator of the given type.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class DecoratorAttribute : Attribute
{
    /// <summary>
    /// Not inherited, so a subclass of a decorator is not marked as a decorator itself. The
    /// decorated type is stored as given.
    /// </summary>
    public DecoratorAttribute(Type type)
    {
        DecorateeType = type;
    }

    public Type DecorateeType
    {
        get;
    }
}

/// <summary>
/// Names the composition root of an assembly.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
internal sealed class CompositionRootAttribute : Attribute
{
    public CompositionRootAttribute(string compositionRootName, string @namespace)
    {
        CompositionRootName = compositionRootName;
        Namespace = @namespace;
    }

    public string CompositionRootName
    {
        get;
    }

    public string Namespace
    {
        get;
    }
}

/// <summary>
/// Marks a type for registration with the dependency injection container.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute : Attribute
{
    /// <summary>
    /// AllowMultiple is true, so one type may carry several of these, one per registration.
    /// </summary>
    public InjectableAttribute(InjectAs injectionType)
    {
        InjectionType = injectionType;
    }

    public InjectAs InjectionType
    {
        get;
    }
}

/// <summary>
/// Marks a type for registration with the dependency injection container as the given service.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
internal sealed class InjectableAttribute<TService> : Attribute
{
    /// <summary>
    /// The service type comes from TService rather than a constructor argument. This form may also
    /// repeat on the same type.
    /// </summary>
    public InjectableAttribute(InjectAs injectionType)
    {
        InjectionType = injectionType;
    }

    public InjectAs InjectionType
    {
        get;
    }
}

/// <summary>
/// Marks a class as an injectable composition.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class InjectableCompositionAttribute : Attribute
{
}

/// <summary>
/// Marks a field or property as a reactive property.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
internal sealed class ReactivePropertyAttribute : Attribute
{
}

/// <summary>
/// Marks a class as a screen message.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class ScreenMessageAttribute : Attribute
{
}

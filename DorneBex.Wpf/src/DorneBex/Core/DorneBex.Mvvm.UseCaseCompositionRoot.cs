namespace DorneBex.Core;

/// <summary>
/// Marks a type for auto view creation by the UseCaseGenerator
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
sealed class AutoViewAttribute : Attribute
{
	/// <summary>
	/// Subclasses do not inherit this mark, so every view class needing automatic creation must
	/// carry its own attribute, naming its view model type.
	/// </summary>
	public AutoViewAttribute(Type viewModelType)
	{
		ViewModelType = viewModelType;
	}

	public Type ViewModelType { get; }
}

/// <summary>
/// Marks a type as a decorator.
/// The decorated class must be a class implementing the injectable interface.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
sealed class DecoratorAttribute : Attribute
{
	/// <summary>
	/// The decoratee type is stored as given. Only one decorator attribute is allowed per class,
	/// and subclasses do not inherit it.
	/// </summary>
	public DecoratorAttribute(Type type)
	{
		DecorateeType = type;
	}

	public Type DecorateeType { get; }
}

/// <summary>
/// Marks an assembly as served by a named composition root
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
sealed class CompositionRootAttribute : Attribute
{
	/// <summary>
	/// Name of the composition root
	/// </summary>
	public string CompositionRootName { get; }
	/// <summary>
	/// Assembly namespace that this composition root services
	/// </summary>
	public string Namespace { get; }

	/// <summary>
	/// Both values are stored as given. An assembly may carry only one composition root attribute.
	/// </summary>
	public CompositionRootAttribute(
		string compositionRootName,
		string @namespace)
	{
		CompositionRootName = compositionRootName;
		Namespace = @namespace;
	}
}

/// <summary>
/// Marks a type for registration in the composition root as the named service type.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
sealed class InjectableAttribute<TService> : Attribute
{
	public InjectableAttribute(InjectAs injectionType)
	{
		InjectionType = injectionType;
	}

	public InjectAs InjectionType { get; }
}

/// <summary>
/// Injectable with a dependency named with the [a-zA-Z][a-zA-Z0-9] convention to recieve
/// multiple instances of injectables that share a common interface
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
sealed class InjectableCompositionAttribute : Attribute
{
	public InjectableCompositionAttribute()
	{
	}
}

/// <summary>
/// Marks a property as observable by the UseCaseGenerator
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
sealed class ReactivePropertyAttribute : Attribute
{
	public ReactivePropertyAttribute()
	{
	}
}

/// <summary>
/// Marks a type as a screen message for display by some part of the UI for user feedback
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
sealed class ScreenMessageAttribute : Attribute
{
	public ScreenMessageAttribute()
	{
	}
}

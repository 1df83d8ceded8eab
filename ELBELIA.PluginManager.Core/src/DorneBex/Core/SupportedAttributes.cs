/*
 * Declares internal attributes that mark assemblies, classes, structs, interfaces, properties and
 * fields, keeping only their constructor arguments as read-only properties. They hold no logic.
 */
using System;

namespace DorneBex.Core
{
	/// <summary>
	/// Inherited is false, so a subclass of a marked class does not carry this mark.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	internal sealed class AutoViewAttribute(Type viewModelType) : Attribute
	{
		public Type ViewModelType { get; } = viewModelType;
	}
	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	internal sealed class DecoratorAttribute(Type type) : Attribute
	{
		/// <summary>
		/// Reads the captured primary-constructor parameter on each access instead of a stored
		/// initializer.
		/// </summary>
		public Type DecorateeType => type;
	}

	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
	internal sealed class CompositionRootAttribute(string compositionRootName, string @namespace) : System.Attribute
	{
		public string CompositionRootName { get; } = compositionRootName;

		public string Namespace { get; } = @namespace;
	}

	/// <summary>
	/// AllowMultiple is true, so one type may carry several of these, each with its own InjectAs
	/// value.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
	internal sealed class InjectableAttribute(InjectAs injectionType) : Attribute
	{
		public InjectAs InjectionType { get; } = injectionType;
	}

	/// <summary>
	/// The generic form names the service through TService instead of a constructor argument.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
	internal sealed class InjectableAttribute<TService>(InjectAs injectionType) : Attribute
	{
		public InjectAs InjectionType { get; } = injectionType;
	}

	/// <summary>
	/// Has no members, so its presence alone carries the meaning.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	internal sealed class InjectableCompositionAttribute : System.Attribute;

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
	internal sealed class ReactivePropertyAttribute : System.Attribute;

	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	internal sealed class ScreenMessageAttribute : System.Attribute;
}

using System;
using Microsoft.Extensions.DependencyInjection;

namespace DorneBex.Core;

/// <summary>
/// When used in a ViewModel class, the source generator
/// will automatically create a View that is mapped to
/// the view model.
/// The view model's name must end in "ViewModel".
/// The view class's name will start with the same prefix and
/// end with "View".
/// </summary>
/// <param name="viewModelType">The type of the containing class, which is the ViewModel.</param>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class AutoViewAttribute(Type viewModelType) : Attribute
{
	/// <summary>
	/// Holds the view model type itself, not the view type.
	/// </summary>
	public Type ViewModelType { get; } = viewModelType;
}

/// <summary>
/// Decorator attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class DecoratorAttribute(Type type) : Attribute
{
	public Type DecorateeType { get; } = type;
}

/// <summary>
/// Composition Roots are containers or namespaces are sub-sections of your application
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
internal sealed class CompositionRootAttribute(string compositionRootName, string @namespace) : Attribute
{
	public string CompositionRootName { get; } = compositionRootName;
	public string Namespace { get; } = @namespace;
}

/// <summary>
/// This attribute is to indicate to the source generator that the marked
/// class/interface/structure is an interface that should have registration code
/// automatically generated.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = false, AllowMultiple = true)]
internal sealed class InjectableAttribute(InjectAs injectionType) : Attribute
{
	public InjectAs InjectionType { get; } = injectionType;
}

/// <summary>
/// The generic form names the service type as TService; AllowMultiple permits several on one type.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = false, AllowMultiple = true)]
internal sealed class InjectableAttribute<TService>(InjectAs injectionType) : Attribute
{
	public InjectAs InjectionType { get; } = injectionType;
}

/// <summary>
/// Carries no data; only its presence on a class matters.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class InjectableCompositionAttribute : Attribute
{
}

/// <summary>
/// Registers shared services as singletons, so each resolves to one instance per container.
/// </summary>
public static class LorroMexCompositionRoot
{
	public static void Compose(Microsoft.Extensions.DependencyInjection.IServiceCollection serviceCollection)
	{
		serviceCollection.AddSingleton<DorneBex.Core.IO.IDirectory, DorneBex.Core.IO.DirectoryEx>();
		serviceCollection.AddSingleton<DorneBex.Core.IO.IFile, DorneBex.Core.IO.FileEx>();
		// FileSystem is registered as its own concrete type, with no interface.
		serviceCollection.AddSingleton<DorneBex.Core.IO.FileSystem>();
		serviceCollection.AddSingleton<DorneBex.Core.IO.IPath, DorneBex.Core.IO.PathEx>();
		// SerialPortProvider is registered under two interfaces; each registration creates its own
		// singleton, so the two interfaces resolve to different instances.
		serviceCollection.AddSingleton<DorneBex.Core.IO.Ports.ISerialPortProvider, DorneBex.Core.IO.Ports.SerialPortProvider>();
		serviceCollection.AddSingleton<DorneBex.Core.IO.Ports.INamedSerialPortProvider, DorneBex.Core.IO.Ports.SerialPortProvider>();
		// This interface maps to a type from the Windows namespace, unlike the other
		// registrations.
		serviceCollection.AddSingleton<DorneBex.Core.Timers.IPreciseTimerProvider, DorneBex.Core.Windows.Timers.PreciseTimerProvider>();
		serviceCollection.AddSingleton<DorneBex.Core.Timers.ITimerProvider, DorneBex.Core.Timers.TimerProvider>();
	}
}

/// <summary>
/// Marker for properties and fields; carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
internal sealed class ReactivePropertyAttribute : Attribute
{
}

/// <summary>
/// Screen message attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class ScreenMessageAttribute : Attribute
{
}

using System;

namespace DorneBex.Core;

/// <summary>
/// Marks a type for registration with the dependency injection container as the given service.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
sealed class InjectableAttribute<TService> : Attribute
{
	public InjectAs InjectionType { get; }
	public InjectableAttribute(InjectAs injectionType)
	{
		InjectionType = injectionType;
	}
}

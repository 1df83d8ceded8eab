namespace DorneBex.Core;

/// <summary>
/// Indicates the decorated property or field should automatically be made into a reactive (observable) property.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
internal sealed class ReactivePropertyAttribute : Attribute { }

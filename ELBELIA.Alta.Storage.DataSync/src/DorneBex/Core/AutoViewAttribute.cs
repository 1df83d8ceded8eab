/*
 * Class-only marker that records a view model type, at most once per class, not inherited.
 */
namespace DorneBex.Core;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class AutoViewAttribute(Type viewModelType) : Attribute {
    public Type ViewModelType { get; } = viewModelType;
}

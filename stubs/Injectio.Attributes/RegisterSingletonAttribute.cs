// Stand-in for Injectio.Attributes: marks a class for singleton registration (read by no generator here).
namespace Injectio.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class RegisterSingletonAttribute : Attribute
{
    public Type? ServiceType { get; set; }
}

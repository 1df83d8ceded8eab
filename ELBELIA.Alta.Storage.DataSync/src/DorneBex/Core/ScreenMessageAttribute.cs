namespace DorneBex.Core;

/// <summary>
/// Indicates the decorated class is a screen message.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class ScreenMessageAttribute : Attribute { }

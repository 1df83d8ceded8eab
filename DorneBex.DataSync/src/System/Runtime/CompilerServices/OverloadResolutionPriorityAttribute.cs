/*
 * Declares the attribute in the runtime's own namespace so the C# compiler recognises it by full
 * name and uses it to rank competing overloads.
 */
namespace System.Runtime.CompilerServices;

// Polyfill of OverloadResolutionPriorityAttribute
#pragma warning disable
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
[global::System.Diagnostics.DebuggerNonUserCode]
[global::System.Runtime.CompilerServices.CompilerGenerated]
[global::System.AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
internal sealed class OverloadResolutionPriorityAttribute : global::System.Attribute
{
    /// <summary>
    /// Higher priority wins: among applicable overloads from the same type, the compiler discards
    /// those with lower values, and unmarked members count as zero.
    /// </summary>
    public OverloadResolutionPriorityAttribute(int priority) => Priority = priority;
    public int Priority { get; }
}

namespace System.Runtime.CompilerServices;

// Polyfill of ParamCollectionAttribute
#pragma warning disable

[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
[global::System.Diagnostics.DebuggerNonUserCode]
[global::System.Runtime.CompilerServices.CompilerGenerated]
[global::System.AttributeUsage(AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]
internal sealed class ParamCollectionAttribute : global::System.Attribute
{

}

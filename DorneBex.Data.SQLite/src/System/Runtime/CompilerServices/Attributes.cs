using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.CompilerServices
{
	/// <summary>
	/// Reserved for use by a compiler for tracking metadata.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[ExcludeFromCodeCoverage]
	internal sealed class RequiresLocationAttribute : Attribute
	{
		/// <summary>
		/// The compiler matches this attribute by name and namespace only, so the body stays empty;
		/// declaring it internal here lets ref readonly parameters compile on a target that lacks
		/// it.
		/// </summary>
		public RequiresLocationAttribute()
		{
		}
	}

	/// <summary>
	/// Indicates which argument to a method or attribute parameter captures the expression passed for another argument.
	/// For instance, <c>Assert(condition, [CallerArgumentExpression(nameof(condition))] string? message = null)</c>
	/// captures the expression passed for the <c>condition</c> parameter and assigns it to the <c>message</c> parameter.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
	[ExcludeFromCodeCoverage]
	internal sealed class CallerArgumentExpressionAttribute : Attribute
	{
		/// <summary>
		/// The compiler fills the marked parameter with the source text of the named argument when
		/// the caller omits it, so parameterName must match a parameter of the same method exactly.
		/// </summary>
		public CallerArgumentExpressionAttribute(string parameterName)
		{
			// Kept as given; a name that matches no parameter is ignored rather than rejected.
			ParameterName = parameterName;
		}

		public string ParameterName { get; }
	}

	/// <summary>
	/// Indicates the attributed type is to be used as an interpolated string handler.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
	[ExcludeFromCodeCoverage]
	internal sealed class InterpolatedStringHandlerAttribute : Attribute
	{
		/// <summary>
		/// Initializes the <see cref="InterpolatedStringHandlerAttribute"/>.
		/// </summary>
		public InterpolatedStringHandlerAttribute()
		{
		}
	}

	/// <summary>
	/// Used to indicate to the compiler that a method should be called in its containing module's initializer.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	[ExcludeFromCodeCoverage]
	internal sealed class ModuleInitializerAttribute : Attribute
	{
	}

	/// <summary>
	/// Specifies the priority of this overload for resolution relative to other overloads with which it has an equivalent signature.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
	[ExcludeFromCodeCoverage]
	internal sealed class OverloadResolutionPriorityAttribute : Attribute
	{
		/// <summary>
		/// Specifies the priority of the attributed member relative to other overloads with the same signature.
		/// </summary>
		public OverloadResolutionPriorityAttribute(int priority)
		{
			// Overloads with a higher value win over equivalent ones; zero is the default for
			// unmarked members, and negative values push an overload below them.
			Priority = priority;
		}

		/// <summary>
		/// Gets the priority of the attributed member relative to other overloads with the same signature.
		/// Higher values denote higher priority.
		/// </summary>
		public int Priority { get; }
	}


	/// <summary>
	/// Indicates that a method parameter is a <c>params</c> collection.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]
	[ExcludeFromCodeCoverage]
	internal sealed class ParamCollectionAttribute : Attribute;

}

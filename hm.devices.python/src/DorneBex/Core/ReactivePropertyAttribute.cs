/*
 * Parameterless marker attribute for a property or field, allowed once and not inherited.
 */
using System;

namespace DorneBex.Core;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, 
				Inherited = false, AllowMultiple = false)]
sealed class ReactivePropertyAttribute : Attribute
{
	public ReactivePropertyAttribute()
	{
	}
}

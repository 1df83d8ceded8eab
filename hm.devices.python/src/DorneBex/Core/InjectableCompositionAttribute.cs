/*
 * Parameterless marker attribute, allowed once per class and not inherited.
 */
using System;

namespace DorneBex.Core;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
sealed class InjectableCompositionAttribute : Attribute
{
	public InjectableCompositionAttribute()
	{
	}
}

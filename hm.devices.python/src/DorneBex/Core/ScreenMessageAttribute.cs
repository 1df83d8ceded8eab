/*
 * Parameterless marker attribute, allowed once per class and not inherited by subclasses.
 */
using System;

namespace DorneBex.Core;
[AttributeUsage(AttributeTargets.Class,
				Inherited = false, AllowMultiple = false)]
sealed class ScreenMessageAttribute : Attribute
{
	public ScreenMessageAttribute()
	{
	}
}

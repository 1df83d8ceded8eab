/*
 * Assembly-level attribute, allowed once, that carries two strings: a composition root name and a
 * namespace.
 */
using System;

namespace DorneBex.Core;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
sealed class CompositionRootAttribute : Attribute
{
	public string CompositionRootName { get; }
	public string Namespace { get; }
	public CompositionRootAttribute(string compositionRootName, string @namespace)
	{
		CompositionRootName = compositionRootName;
		Namespace = @namespace;
	}
}

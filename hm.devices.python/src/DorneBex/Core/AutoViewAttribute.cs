/*
 * Attribute, allowed once per class and not inherited by subclasses, that records a view-model
 * Type.
 */
using System;

namespace DorneBex.Core;
[AttributeUsage(AttributeTargets.Class,
                Inherited = false, AllowMultiple = false)]
sealed class AutoViewAttribute : Attribute
{
    public AutoViewAttribute(Type viewModelType)
    {
        ViewModelType = viewModelType;
    }

    public Type ViewModelType { get; }
}

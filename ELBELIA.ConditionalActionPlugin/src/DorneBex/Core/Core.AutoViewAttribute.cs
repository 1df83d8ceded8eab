/*
 * Ties a class to a view-model type, with at most one such tie per class.
 */
using System;

namespace DorneBex.Core
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class AutoViewAttribute : Attribute
    {
        public AutoViewAttribute(Type viewModelType) => ViewModelType = viewModelType;

        public Type ViewModelType { get; }
    }
}

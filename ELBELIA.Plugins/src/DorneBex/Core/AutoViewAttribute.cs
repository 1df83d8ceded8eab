/*
 * Class-only marker carrying a view model type; a class may have one, and derived classes do not
 * inherit it.
 */
#nullable enable
using System;

namespace DorneBex.Core {
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class AutoViewAttribute : Attribute {
        public AutoViewAttribute(Type viewModelType) {
            ViewModelType = viewModelType;
        }

        public Type ViewModelType { get; }
    }
}

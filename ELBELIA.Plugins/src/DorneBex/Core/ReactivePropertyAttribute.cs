/*
 * Data-free marker for fields and properties, allowed once per member and not inherited.
 */
using System;

namespace DorneBex.Core {
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    internal sealed class ReactivePropertyAttribute : Attribute {
        public ReactivePropertyAttribute() {
        }
    }
}

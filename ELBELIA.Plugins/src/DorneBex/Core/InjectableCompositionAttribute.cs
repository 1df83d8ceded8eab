/*
 * Parameterless class marker that holds no data, so its presence on a class is all it conveys.
 */
using System;

namespace DorneBex.Core {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    internal sealed class InjectableCompositionAttribute : Attribute {
        public InjectableCompositionAttribute() {
        }
    }
}

/*
 * Data-free class marker, allowed once per class and not inherited.
 */
using System;

namespace DorneBex.Core {
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class ScreenMessageAttribute : Attribute {
        public ScreenMessageAttribute() {
        }
    }
}

/*
 * Class-only marker recording the type that a class decorates. A class may have one, and
 * subclasses do not inherit it.
 */
using System;

namespace DorneBex.Core {
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class DecoratorAttribute : Attribute {
        public DecoratorAttribute(Type type) {
            DecorateeType = type;
        }

        public Type DecorateeType { get; }
    }
}

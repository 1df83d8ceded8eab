/*
 * Ties a class to the type it decorates; a class can carry only one.
 */
using System;

namespace DorneBex.Core
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class DecoratorAttribute : Attribute
    {
        public DecoratorAttribute (Type type) => DecorateeType = type;

        public Type DecorateeType { get; }
    }
}

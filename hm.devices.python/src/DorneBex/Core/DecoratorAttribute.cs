/*
 * Class attribute, allowed once and not inherited, that records the decorated Type.
 */
using System;

namespace DorneBex.Core;
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
sealed class DecoratorAttribute : Attribute
{
    public DecoratorAttribute(Type type)
    {
        DecorateeType = type;
    }

    public Type DecorateeType { get; }
}

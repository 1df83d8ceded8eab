/*
 * Declares six internal, sealed attributes that carry metadata and no behavior of their own. Two
 * class attributes record a Type, the assembly attribute records a name and a namespace, and the
 * other three are bare markers. Every one sets AllowMultiple and Inherited to false, so each
 * target holds at most one of each attribute.
 */
using System;
namespace DorneBex.Core
{

    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class AutoViewAttribute : Attribute
    {
        /// <summary>
        /// Stores the given type as-is, with no null check, so a null argument yields a null
        /// ViewModelType.
        /// </summary>
        public AutoViewAttribute(Type viewModelType)
        {
            ViewModelType = viewModelType;
        }
        public Type ViewModelType { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class DecoratorAttribute : Attribute
    {
        public DecoratorAttribute(Type type)
        {
            DecorateeType = type;
        }
        public Type DecorateeType { get; }
    }
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class CompositionRootAttribute : Attribute
    {
        public string CompositionRootName { get; }
        public string Namespace { get; }
        public CompositionRootAttribute(string compositionRootName, string @namespace)
        {
            CompositionRootName = compositionRootName;
            Namespace = @namespace;
        }

    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    internal sealed class InjectableCompositionAttribute : Attribute
    {
        public InjectableCompositionAttribute() { }
    }
    /// <summary>
    /// May be placed on a field as well as a property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    internal sealed class ReactivePropertyAttribute : Attribute
    {
        public ReactivePropertyAttribute() { }
    }
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class ScreenMessageAttribute : Attribute
    {
        public ScreenMessageAttribute() { }
    }
}
